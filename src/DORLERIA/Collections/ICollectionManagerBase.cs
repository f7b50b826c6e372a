namespace DORLERIA.Collections
{
    /// <summary>
    /// The collection manager as workspace extensions see it when they are made (see
    /// <see cref="DORLERIA.Interfaces.IWorkspaceServices"/>); every <see cref="ICollectionManager"/> is one.
    /// </summary>
    public interface ICollectionManagerBase
    {
    }
}
