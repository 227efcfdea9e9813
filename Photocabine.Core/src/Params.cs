using Newtonsoft.Json;

namespace Photocabine.Core
{
    /// <summary>A command sent to the service: one line of JSON on the pipe.</summary>
    public class Params
    {
        public Params(string command)
        {
            Command = command;
        }

        public string Command { get; set; }
        public string Param { get; set; }

        public static Params FromJson(string json)
        {
            return JsonConvert.DeserializeObject<Params>(json);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
