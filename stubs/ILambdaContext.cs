// Stand-in for ILambdaContext of the Amazon.Lambda.Core package, which no registry here serves:
// only the members Belvizo reads. The Lambda host (here the example) hands in the context.
namespace Amazon.Lambda.Core {
	public interface ILambdaContext {
		string AwsRequestId { get; }
		string InvokedFunctionArn { get; }
	}
}
