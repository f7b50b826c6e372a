namespace BRIVOTEC.Storage.Data
{
    /// <summary>
    /// Commands use 0x01 and 0x02; results mirror them at 0x41 and 0x42; content locators use
    /// 0x21 and 0x22.
    /// </summary>
    enum SerializationIdentifier
    {
        PutCommand = 0x01,
        GetCommand = 0x02,
        PutResult = 0x41,
        GetResult = 0x42,
        LocatorList = 0x21,
        StorageLocator = 0x22
    }
}
