// Stands in for the AWS Lambda host: builds a context and calls each Belvizo entry point around a small
// handler, once for each event given as an argument (JSON text). LAMBDA_TASK_ROOT is read from the
// environment, as Lambda sets it.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Amazon.Lambda.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belvizo.Example {
	class Context : ILambdaContext {
		public string AwsRequestId => Guid.NewGuid().ToString();
		public string InvokedFunctionArn => "arn:aws:lambda:us-east-1:123456789012:function:example";
	}

	static class Program {
		static JObject Handle(JObject requestEvent) => new JObject { ["handled"] = requestEvent };

		static string Show(JObject response) => response?.ToString(Formatting.None) ?? "null";

		static async Task Main(string[] args) {
			var context = new Context();

			foreach (var arg in args) {
				var requestEvent = JObject.Parse(arg);
				Console.WriteLine("Handler with context: " + Show(Serverless.Handler((JObject e, ILambdaContext c) => Handle(e), requestEvent, context)));
				Console.WriteLine("Handler: " + Show(Serverless.Handler<JObject, JObject>(Handle, requestEvent)));
				Console.WriteLine("HandlerAsync with context: " + Show(await Serverless.HandlerAsync((JObject e, ILambdaContext c) => Task.FromResult(Handle(e)), requestEvent, context)));
				var output = await Serverless.HandlerAsync((Stream s) => Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes("handled " + new StreamReader(s).ReadToEnd()))), (Stream)new MemoryStream(Encoding.UTF8.GetBytes(arg)));
				Console.WriteLine("HandlerAsync with a Stream: " + (output == null ? "null" : new StreamReader(output).ReadToEnd()));
			}
		}
	}
}
