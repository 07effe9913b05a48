using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Amazon.Lambda.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Belvizo {
	/// <summary>
	/// Class representing the Belvizo helper.
	/// </summary>
	public static class Serverless {
		private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings {
			ContractResolver = new CamelCasePropertyNamesContractResolver {
				NamingStrategy = new CamelCaseNamingStrategy() {
					ProcessDictionaryKeys = false
				}
			}
		};

		/// <summary>Internal static method to check if the function execution should be prevented.</summary>
		/// <param name="requestEvent">Event passed to function's handler.</param>
		/// <param name="context">Lambda <see cref="ILambdaContext"/> provided to function's handler.</param>
		/// <returns>Bool stating if function execution should be prevented ("true" if "check_request" returns a non-zero value).</returns>
		static bool ShouldPrevent<Event>(Event requestEvent, ILambdaContext context) {
			// A null event is sent as "{}"; a stream is read as text, anything else is serialized
			// to JSON.
			var request = requestEvent == null ? "{}" : (requestEvent is Stream ? ((Func<string>)(() => {
				var stream = (Stream)(object)requestEvent;
				string body;

				// The last argument leaves the stream open so the handler can still read it after
				// the check.
				using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true)) {
					body = reader.ReadToEnd();
				}

				// Rewinds so the original handler sees the body from the start; this assumes the
				// stream is seekable.
				stream.Seek(0, SeekOrigin.Begin);

				return body;
			}))() : JsonConvert.SerializeObject(requestEvent, serializerSettings));
			// Without a context (the single-argument overloads) an empty string is passed.
			string contextString = "";

			if (context != null) {
				contextString = JsonConvert.SerializeObject(new {
					requestId = context.AwsRequestId,
					// This is ARN of the Lambda (if alias or version, then it will be in the arn).
					functionArn = context.InvokedFunctionArn
				});
			}

			// Lengths are the byte counts of the UTF-8 text that the runtime receives.
			return BelvizoLoader.CheckRequest(request, Encoding.UTF8.GetByteCount(request), contextString, Encoding.UTF8.GetByteCount(contextString)) != 0;
		}

		/// <summary>Internal static method used to pass response back to the caller, optionally allowing the users to customize the response.</summary>
		/// <returns>Response based on the <see cref="Response"/> generic type, attempted from TW_CUSTOM_RESPONSE if it exists.</returns>
		static Response PreventResponse<Response>() {
			// With no TW_CUSTOM_RESPONSE, or JSON that fails to parse, the caller gets
			// default(Response), which is null for reference types.
			Response output = default(Response);
			var response = Environment.GetEnvironmentVariable("TW_CUSTOM_RESPONSE");

			if (response != null) {
				if (typeof(Stream).IsAssignableFrom(typeof(Response))) {
					// The raw variable text becomes the stream body, encoded as UTF-8.
					output = (Response)(object)new MemoryStream(Encoding.UTF8.GetBytes(response));
				} else {
					// Parse errors are swallowed so a bad setting still blocks the call instead of
					// throwing.
					try {
						output = JsonConvert.DeserializeObject<Response>(response);
					} catch {
					}
				}
			}

			return output;
		}

		/// <summary>Handles a Handler method invocation by checking Belvizo decision first and then invoking the original handler.</summary>
		/// <param name="requestEvent">Event passed to function's handler.</param>
		/// <param name="context">Lambda <see cref="ILambdaContext"/> provided to function's handler.</param>
		/// <returns>If Belvizo DENY, it returns value specified by environment variable TW_CUSTOM_RESPONSE, otherwise the result from handler.</returns>
		public static Response Handler<Event, Response>(Func<Event, ILambdaContext, Response> originalHandler, Event requestEvent, ILambdaContext context) {
			return ShouldPrevent(requestEvent, context) ? PreventResponse<Response>() : originalHandler(requestEvent, context);
		}

		public static Response Handler<Event, Response>(Func<Event, Response> originalHandler, Event requestEvent) {
			return ShouldPrevent(requestEvent, null) ? PreventResponse<Response>() : originalHandler(requestEvent);
		}

		/// <summary>Asynchronously handles a Handler method invocation by checking Belvizo decision first and then invoking the original handler.</summary>
		/// <param name="requestEvent">Event passed to function's handler.</param>
		/// <param name="context">Lambda <see cref="ILambdaContext"/> provided to function's handler.</param>
		/// <returns>If Belvizo DENY, it returns value specified by environment variable TW_CUSTOM_RESPONSE, otherwise the result from handler.</returns>
		public static async Task<Response> HandlerAsync<Event, Response>(Func<Event, ILambdaContext, Task<Response>> originalHandlerAsync, Event requestEvent, ILambdaContext context) {
			// The check runs synchronously before the handler task is created; a blocked call
			// never starts the handler.
			return ShouldPrevent(requestEvent, context) ? PreventResponse<Response>() : await originalHandlerAsync(requestEvent, context);
		}

		public static async Task<Response> HandlerAsync<Event, Response>(Func<Event, Task<Response>> originalHandlerAsync, Event requestEvent) {
			return ShouldPrevent(requestEvent, null) ? PreventResponse<Response>() : await originalHandlerAsync(requestEvent);
		}
	}
}
