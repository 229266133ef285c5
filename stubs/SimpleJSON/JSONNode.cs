/*
 * Stand-in for SimpleJSON's JSONNode, which no package registry serves: Parse and ToString only,
 * the members the library calls, with the parsing handed on to Newtonsoft.Json.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public class JSONNode
    {
        private readonly JToken _token;

        private JSONNode(JToken token)
        {
            _token = token;
        }

        public static JSONNode Parse(string aJSON)
        {
            return new JSONNode(JToken.Parse(aJSON));
        }

        /// <summary>
        /// The node as compact JSON
        /// </summary>
        public override string ToString()
        {
            return _token.ToString(Formatting.None);
        }
    }
}
