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
        std_project = 7
    }
}
