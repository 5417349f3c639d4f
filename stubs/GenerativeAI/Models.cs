// Stands in for Google_GenerativeAI's model description (GenerativeAI.Models), which no registry
// here serves: only the name, as ListModelsAsync gives it ("models/gemini-...").
namespace GenerativeAI.Models
{
    public class Model
    {
        public string Name { get; set; }
    }
}
