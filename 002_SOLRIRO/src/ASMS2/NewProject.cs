using System.Collections.Generic;
using SOLRIRO.CO;

namespace SOLRIRO.ASMS2
{
    /// <summary>
    /// The project that FeedProject posts: its name, customer and reference, and one assembly per
    /// part file, serialised to JSON.
    /// </summary>
    class NewProject
    {
        public string Name { get; set; }
        public string Customer { get; set; }
        public string ExternalRef { get; set; }
        public List<ProductAssembly> Assemblies { get; set; } = new List<ProductAssembly>();

        public void AddAssemblyFromPartFile(PartFile partf)
        {
            ProductAssembly pa = ProductAssembly.FromPartFile(partf);
            if (pa != null) Assemblies.Add(pa);
        }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None);
        }
    }
}
