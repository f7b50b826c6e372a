using System;

namespace DORLERIA.Content
{
    /// <summary>Content that knows when it was changed and when its item was created.</summary>
    public interface IProvideChangeTime
    {
        DateTime ChangeTime { get; }
        DateTime Incarnation { get; }
    }
}
