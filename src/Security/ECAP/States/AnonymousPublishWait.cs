/*
 * Pending state without markers, distinguished only by its type.
 */
namespace Security.ECAP.States;

internal class AnonymousPublishWait : Pending
{
    public AnonymousPublishWait()
    {
    }
}
