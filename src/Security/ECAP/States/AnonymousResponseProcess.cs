/*
 * Pending state without markers, identified solely by its type.
 */
namespace Security.ECAP.States;

internal class AnonymousResponseProcess : Pending
{
    public AnonymousResponseProcess()
    {
    }
}
