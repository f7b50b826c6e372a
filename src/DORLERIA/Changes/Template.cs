namespace DORLERIA.Changes
{
    public enum Template
    {
        invalid = 0,
        file = 1,
        directory = 2,
        Directory = directory,
        delete = 3,
        attribute = 4,
        root = 5,
        any = 6,
        std_project = 7,
        /// <summary>A page that holds other pages (a segment of a path shown in the chat UI).</summary>
        PageContainer = 8,
        /// <summary>A posting (the last segment of a path shown in the chat UI).</summary>
        POST = 9
    }
}
