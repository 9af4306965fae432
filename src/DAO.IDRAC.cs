namespace DAO
{
    /// <summary>
    /// A remote-management controller as the caller hands it in for registration.
    /// </summary>
    public class IDRAC
    {
        public string Name { get; set; }
        public string IDRACIP { get; set; }
        public string IDRACMAC { get; set; }
    }
}
