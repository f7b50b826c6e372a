/*
 * Pairs one binding with its publication result; both are fixed at construction, which only this
 * assembly can call.
 */
namespace DORLERIA.Publications.Data
{
    #region PublicationResultBucket

    public class PublicationResultBucket
    {
        public PublicationBinding Binding { get; }

        public PublicationResult Publication { get; }

        internal PublicationResultBucket(PublicationBinding binding, PublicationResult publication)
        {
            this.Binding = binding;
            this.Publication = publication;
        }
    }

    #endregion
}
