/*
 * Only a JSON boolean true counts; null, strings and numbers give false.
 */
using Newtonsoft.Json.Linq;

namespace TalvoTor
{
	public static class Extensions
	{
		public static bool IsTrue(this JToken token)
		{
			return token != null && token.Type == JTokenType.Boolean && (bool)token;
		}
	}
}
