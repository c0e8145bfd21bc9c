using System.Collections.Generic;
using Newtonsoft.Json;

namespace CompanyServer
{
    /// <summary>The SMS gateway's reply.</summary>
    public class Root
    {
        public int code { get; set; }
        public string batchId { get; set; }

        /// <summary>The reply read as JSON; null when it is empty or not JSON (such as an error page).</summary>
        public static Root Parse(string reply)
        {
            try
            {
                return JsonConvert.DeserializeObject<Root>(reply);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}

namespace CompanyServer.CustomModel
{
    /// <summary>One disease line of an absence with its type and the type's parent.</summary>
    public class AllDiseaseModel
    {
        public string AbsenceCode { get; set; }
        public string DiseaseName { get; set; }
        public string OtherDiseaseName { get; set; }
        public string SecondaryDiseaseCode { get; set; }
        public string SecondaryDiseaseName { get; set; }
        public string PrimaryDiseaseCode { get; set; }
        public string PrimaryDiseaseName { get; set; }
    }

    public class PrimaryDiseaseModel
    {
        public string PrimaryDiseaseCode { get; set; }
        public string PrimaryDiseaseName { get; set; }
        public List<SecondaryDiseaseModel> DiseaseData { get; set; }
    }

    public class SecondaryDiseaseModel
    {
        public string SecondaryDiseaseCode { get; set; }
        public string SecondaryDiseaseName { get; set; }
        public List<DiseaseModel> SecondaryDiseaseData { get; set; }
    }

    public class DiseaseModel
    {
        public string DiseaseName { get; set; }
        public string OtherDiseaseName { get; set; }
    }
}
