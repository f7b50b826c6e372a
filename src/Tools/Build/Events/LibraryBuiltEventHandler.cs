/*
 * Event handler signature taking a sender and LibraryBuiltEventArgs.
 */
namespace Tools.Build.Events
{
    public delegate void LibraryBuiltEventHandler(object sender, LibraryBuiltEventArgs args);
}
