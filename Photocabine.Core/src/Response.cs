using Newtonsoft.Json;

namespace Photocabine.Core
{
    /// <summary>The service's error reply: one line of JSON on the pipe.</summary>
    public class Response
    {
        public Response(string error)
        {
            Error = error;
        }

        public string Error { get; set; }

        public static Response FromJson(string json)
        {
            return JsonConvert.DeserializeObject<Response>(json);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
