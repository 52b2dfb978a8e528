/*
 * Holds a reply with status code 200 by default, a content type, body bytes and three flags. Json
 * builds one from compact UTF-8 JSON text.
 */
using SimHub.Plugins;
using System;
using System.Text;
using System.Windows;

namespace DalvaTra {
    public class Response {
        public int Code = 200;
        public string Type;
        public byte[] Data;
        public bool Cache, SimHubDashboard, ContactForm;

        public Response(string type, byte[] data) {
            Type = type;
            Data = data;
        }
        public static Response Json(Newtonsoft.Json.Linq.JToken value) {
            return new Response("application/json; charset=utf-8", Encoding.UTF8.GetBytes(value.ToString(Newtonsoft.Json.Formatting.None)));
        }
    }
}
