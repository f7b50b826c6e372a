namespace Communication.Server.DAV.Actions
{
    /// <summary>
    /// Writes the request body to a file, creating the file first when needed.
    /// </summary>
    internal class DAV_PUT : DAVAction
    {
        public DAV_PUT(DAVContext davc)
            : base(davc)
        {}

        public override void Execute()
        {
            /* get and check the resource */
            var dbinding = Info;

            // Runs before creation, so a refused request leaves no new file behind.
            CheckPreconditionsAndLocks ( dbinding, true );
            if (!dbinding.IsExisting)
            {
                dbinding = FileSystem.CreateFile(dbinding);
                // 201 only for a new file; an overwrite keeps the default status.
                Response.StatusCode = 201;
            }
            else
            {
                if (dbinding.IsCollection)
                    throw new DAVException(405, "M4423-06: object is a collection.");
            }
            
            // The lock taken during the check is passed on so the write can go ahead under it.
            var stream = FileSystem.GetStreamBinding ( dbinding, AcquiredLock );
            stream.Write ( Request.InputStream );
        }
    }
}
