// Job-test harness: the back end of the running stubs/Cloud, driven over the HTTP endpoints that
// stubs/Cloud/FORMATS.md gives.
using System;
using System.Net.Http;
using System.Text;

namespace Tests.Jobs.Harness
{
    /// <summary>What the back end sends a phone: cloud-to-device messages, signed updates, twin changes, pushes.</summary>
    public static class BackEnd
    {
        private static readonly HttpClient client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080") };

        /// <summary>A cloud-to-device message, with its type property.</summary>
        public static void SendToDevice(string azureId, string type, string json) => Post($"/devices/{azureId}/messages/deviceBound?type={type}", json);

        public static void Post(string path, string json = "") => Send(HttpMethod.Post, path, json);

        public static void Send(HttpMethod method, string path, string json) =>
            client.Send(new HttpRequestMessage(method, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") }).EnsureSuccessStatusCode();
    }
}
