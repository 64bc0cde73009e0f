/*
 * Converts objects to JSON text and back in two styles: Dynamic_Json turns every failure into an
 * empty string or null, while JsonHelper rejects null or empty input with an ArgumentException and
 * lets Newtonsoft.Json errors through.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonConvertHelper
{
    //把json字符串自动关联为Dynamic立即使用
    public static class Dynamic_Json
    {
        public static string ToJson(dynamic dy)
        {
            try
            {
                // FromObject throws when the value is not a JSON object, such as a list or a
                // number, so that input also returns "".
                return JObject.FromObject(dy).ToString();
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        public static Object FromJson(string jsonStr)
        {
            try
            {
                // Only object text parses; array text like "[1,2]" or a null string throws and
                // returns null.
                dynamic dy = JObject.Parse(jsonStr);
                return dy;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private static Dictionary<string, string> JOBJToDic(JObject obj)
        {
            try
            {
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }

    public static class JsonHelper
    {
        public static string ToJson(this Object obj)
        {
            // Only null is rejected; ToJsonStr behaves the same.
            if (obj == null) { throw new ArgumentException("ObjEmpty"); }
            return JsonConvert.SerializeObject(obj);
        }

        public static string ToJsonStr(this Object obj)
        {
            if (obj == null) { throw new ArgumentException("ObjEmpty"); }
            return JsonConvert.SerializeObject(obj);
        }

        public static T ToObj<T>(this string json)
        {
            // The text "null" passes this check and gives default(T).
            if (string.IsNullOrEmpty(json)) { throw new ArgumentException("JsonEmpty"); }
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static T JSONStrToObj<T>(this string json)
        {
            if (string.IsNullOrEmpty(json)) { throw new ArgumentException("JsonEmpty"); }
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
