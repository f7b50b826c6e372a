
/*
 * Marker shape types plus a scope that sets a writer's current shape and, on Dispose, restores the
 * previous shape that SetShape returned. Nested contexts must be disposed in reverse order for the
 * right shape to come back.
 */
namespace Common.Html
{
    public abstract class HtmlShape
    {
    }

    public class HtmlCellShape : HtmlShape
    {

    }

    public class HtmlSectionShape : HtmlShape
    {

    }

    public class HtmlShapeContext : System.IDisposable
    {
        private readonly IHtmlWriterShape _writer;
        private readonly HtmlShape _previous;

        public HtmlShapeContext(IHtmlWriterShape writer, HtmlShape shape)
        {
            _writer = writer;
            _previous = _writer.SetShape(shape);
        }

        public void Dispose()
        {
            _writer.SetShape(_previous);
        }
    }
}
