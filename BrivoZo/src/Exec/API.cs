namespace BrivoZo.Exec
{
    /// <summary>
    /// The sandbox's global native functions (pCode.API) are bound through the StandardLibrary by
    /// tag; this object only belongs to the sandbox it was made for.
    /// </summary>
    public class API
    {
        public API(Sandbox sandbox)
        {
        }
    }
}
