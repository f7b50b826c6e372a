namespace DORLERIA.Changes
{
    public enum Template
    {
        invalid = 0,
        file = 1,
        directory = 2,
        delete = 3,
        attribute = 4,
        root = 5,
        any = 6
    }
}
