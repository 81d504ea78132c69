// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;


/// <summary>
/// Where a message comes from and goes to, in which conversation, and, for a request, where its
/// response goes.
/// </summary>
public record StubEnvelope(Uri? SourceAddress, Uri? DestinationAddress, Guid ConversationId, DateTime SentTime, Func<object, Task>? Respond = null);
