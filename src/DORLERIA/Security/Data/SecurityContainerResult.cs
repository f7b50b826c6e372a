namespace DORLERIA.Security.Data
{
    /// <summary>
    /// A credential container found on the device: its name and its kind (e.g. "PFX" for a PFX file).
    /// </summary>
    public class SecurityContainerResult
    {
        public string Name;

        public string ContainerKind;
    }
}
