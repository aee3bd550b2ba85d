namespace GardeRen
{
    /// <summary>
    /// One tag as READ answers it, all as text.
    /// </summary>
    class OpcReadNode1
    {
        public string name;
        public string value;
        public string quality;
        public string timestamp;
        public string type;
    }
}
