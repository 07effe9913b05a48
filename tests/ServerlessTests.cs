/*
 * Tests that Belvizo's Serverless entry points pass an allowed event to the handler and return its
 * result, but answer a script-bearing event from TW_CUSTOM_RESPONSE without running the handler.
 * Each xUnit test gets a new instance, so the calls counter starts at zero and the constructor
 * resets the deny response. The last test loads the library into fresh load contexts with
 * LAMBDA_TASK_ROOT repointed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading.Tasks;
using Amazon.Lambda.Core;
using Xunit;

// TW_CUSTOM_RESPONSE and LAMBDA_TASK_ROOT are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belvizo.Tests {
	public class ServerlessTests {
		class Context : ILambdaContext {
			public string AwsRequestId => "request-1";
			public string InvokedFunctionArn => "arn:aws:lambda:us-east-1:000000000000:function:test";
		}

		public class Event { public string Name { get; set; } }

		public class Result { public string Body { get; set; } }

		/// <summary>
		/// Attack uses mixed case, so the block must match the tag regardless of case.
		/// </summary>
		static readonly Event Allowed = new Event { Name = "Ann" }, Attack = new Event { Name = "<ScRiPt>alert(1)" };
		/// <summary>
		/// Counts runs of Handle, so each test can show that denied events never reach the handler.
		/// </summary>
		int calls;

		Result Handle(Event e) {
			calls++;
			return new Result { Body = "hello " + e.Name };
		}

		public ServerlessTests() {
			// Set for every test because DenyResponses changes it; the JSON is expected to come
			// back as a Result whose Body is "blocked".
			Environment.SetEnvironmentVariable("TW_CUSTOM_RESPONSE", "{\"body\":\"blocked\"}");
		}

		[Fact]
		public void HandlerWithContextRunsAllowedAndBlocksDenied() {
			Assert.Equal("hello Ann", Serverless.Handler((Event e, ILambdaContext c) => Handle(e), Allowed, new Context()).Body);
			Assert.Equal("blocked", Serverless.Handler((Event e, ILambdaContext c) => Handle(e), Attack, new Context()).Body);
			// Only the allowed event ran the handler.
			Assert.Equal(1, calls);
		}

		[Fact]
		public async Task HandlerAsyncWithContextRunsAllowedAndBlocksDenied() {
			Assert.Equal("hello Ann", (await Serverless.HandlerAsync((Event e, ILambdaContext c) => Task.FromResult(Handle(e)), Allowed, new Context())).Body);
			Assert.Equal("blocked", (await Serverless.HandlerAsync((Event e, ILambdaContext c) => Task.FromResult(Handle(e)), Attack, new Context())).Body);
			Assert.Equal(1, calls);
		}

		[Fact]
		public async Task HandlersWithoutContextRunAllowedAndBlockDenied() {
			Assert.Equal("hello Ann", Serverless.Handler<Event, Result>(Handle, Allowed).Body);
			Assert.Equal("blocked", Serverless.Handler<Event, Result>(Handle, Attack).Body);
			Assert.Equal("hello Ann", (await Serverless.HandlerAsync((Event e) => Task.FromResult(Handle(e)), Allowed)).Body);
			Assert.Equal("blocked", (await Serverless.HandlerAsync((Event e) => Task.FromResult(Handle(e)), Attack)).Body);
			// Two runs: one allowed event each through the sync and the async overload.
			Assert.Equal(2, calls);
		}

		[Fact]
		public void EventForms() {
			Func<Stream, Result> read = s => new Result { Body = new StreamReader(s).ReadToEnd() };
			// A Stream event that passes is handed on with its text intact, so the handler can
			// read it whole.
			Assert.Equal("{\"name\":\"Ann\"}", Serverless.Handler(read, new MemoryStream(Encoding.UTF8.GetBytes("{\"name\":\"Ann\"}"))).Body);
			Assert.Equal("blocked", Serverless.Handler(read, new MemoryStream(Encoding.UTF8.GetBytes("<script>"))).Body);
			// A null event is not denied; the handler still runs.
			Assert.Equal("ran", Serverless.Handler((Event e) => new Result { Body = "ran" }, null).Body);
			// Twenty two-byte 'é' characters precede the tag, and the event is still blocked.
			Assert.Equal("blocked", Serverless.Handler<Event, Result>(Handle, new Event { Name = new string('é', 20) + "<script>" }).Body);
		}

		[Fact]
		public void DenyResponses() {
			Environment.SetEnvironmentVariable("TW_CUSTOM_RESPONSE", "blocké");
			// With a Stream result type, the deny response arrives as a stream of the variable's
			// text.
			var stream = Serverless.Handler<Event, Stream>(e => null, Attack);
			Assert.Equal("blocké", new StreamReader(stream).ReadToEnd());
			// Text that is not JSON cannot become a Result, so the deny answer is null.
			Assert.Null(Serverless.Handler<Event, Result>(Handle, Attack));
			Environment.SetEnvironmentVariable("TW_CUSTOM_RESPONSE", null);
			// With the variable unset, the deny answer is also null.
			Assert.Null(Serverless.Handler<Event, Result>(Handle, Attack));
		}

		// The loader runs once per load of the library, so each root gets its own load context.
		static object HandleInNewContext(string root) {
			var taskRoot = Environment.GetEnvironmentVariable("LAMBDA_TASK_ROOT");
			Environment.SetEnvironmentVariable("LAMBDA_TASK_ROOT", root);
			try {
				// The context is collectible and unnamed.
				var assembly = new AssemblyLoadContext(null, true).LoadFromAssemblyPath(typeof(Serverless).Assembly.Location);
				// Picks the two-parameter Handler overload, taking the handler and the event.
				var handler = assembly.GetType("Belvizo.Serverless").GetMethods().First(m => m.Name == "Handler" && m.GetParameters().Length == 2);
				return handler.MakeGenericMethod(typeof(string), typeof(string)).Invoke(null, new object[] { (Func<string, string>)(e => "ran"), "{}" });
			} finally {
				Environment.SetEnvironmentVariable("LAMBDA_TASK_ROOT", taskRoot);
			}
		}

		[Fact]
		public void LoaderFallsBackToParentFolderAndFailsWithoutRuntime() {
			var root = Environment.GetEnvironmentVariable("LAMBDA_TASK_ROOT");
			Assert.Equal("ran", HandleInNewContext(root + "/belvizo"));
			var error = Assert.Throws<TargetInvocationException>(() => HandleInNewContext(root + "/missing"));
			// The loader's message sits two exceptions deep, below the reflection wrapper and one
			// more.
			Assert.Equal("[Belvizo] Failed to find Belvizo runtime", error.InnerException.InnerException.Message);
		}
	}
}
