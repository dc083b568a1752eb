namespace SelcoOSITCP
{
    /// <summary>
    /// Ready-to-format text values for one label; fields match the template placeholders.
    /// </summary>
    public class PieceEject
    {
        public PieceEject()
        {
        }

        public string qty;
        public string l;
        public string w;
        public string program;
        public string rest;
        public string id;
        public string cutl;
    }
}
