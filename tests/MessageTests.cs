/*
 * Builds request and response messages for the persistent-subscription RPCs and passes each one
 * through RoundTrip. RoundTrip asserts that reading the message back from binary and from JSON
 * gives an equal message. The tests fill different alternatives, such as stream versus $all,
 * revision versus start, or Ack versus Nack, so each alternative shown is written and read. The
 * last test checks that truncated bytes and null strings are refused.
 */
using System;
using EventStore.Client;
using EventStore.Client.PersistentSubscriptions;
using Google.Protobuf;
using Xunit;

public class MessageTests {
  static StreamIdentifier Stream(string name) => new() { StreamName = name };

  // Writes the message to bytes and to JSON, reads both back through its descriptor and returns the JSON.
  static string RoundTrip(IMessage message) {
    // Protobuf equality compares every field by value, so any field lost in binary encoding fails
    // here.
    Assert.Equal(message, message.Descriptor.Parser.ParseFrom(message.ToByteArray()));
    var json = JsonFormatter.Default.Format(message);
    // JsonParser needs the descriptor to know which message type to build; the returned JSON lets
    // tests check field names.
    Assert.Equal(message, JsonParser.Default.Parse(json, message.Descriptor));
    return json;
  }

  [Fact]
  public void Create() {
    var settings = new CreateReq.Types.Settings {
      ResolveLinks = true, MaxRetryCount = 10, LiveBufferSize = 500, ReadBatchSize = 20,
      MessageTimeoutMs = 30000, CheckpointAfterMs = 2000, ConsumerStrategy = "RoundRobin" };
    RoundTrip(new CreateReq { Options = new() {
      GroupName = "billing", Settings = settings,
      Stream = new() { StreamIdentifier = Stream("orders"), Revision = 5 } } });
    // Uses the same settings but the All branch with an event-type prefix filter; its JSON is kept
    // for the substring checks below.
    var onAll = RoundTrip(new CreateReq { Options = new() {
      GroupName = "billing", Settings = settings,
      All = new() {
        Start = new Empty(),
        Filter = new() {
          EventType = new() { Prefix = { "order-", "invoice-" } },
          Max = 32, CheckpointIntervalMultiplier = 2 } } } });
    // JsonFormatter writes lowerCamelCase field names with a space after the colon, so these exact
    // substrings must appear.
    Assert.Contains("\"checkpointIntervalMultiplier\": 2", onAll);
    Assert.Contains("\"messageTimeoutMs\": 30000", onAll);
  }

  [Fact]
  public void Update() {
    var settings = new UpdateReq.Types.Settings {
      MaxSubscriberCount = 4, NamedConsumerStrategy = UpdateReq.Types.ConsumerStrategy.Pinned,
      MessageTimeoutTicks = 300_000_000, CheckpointAfterTicks = 20_000_000 };
    RoundTrip(new UpdateReq { Options = new() {
      GroupName = "billing", Settings = settings, Stream = new() { StreamIdentifier = Stream("orders"), End = new Empty() } } });
    RoundTrip(new UpdateReq { Options = new() {
      GroupName = "billing", Settings = settings,
      All = new() { Position = new() { CommitPosition = 1024, PreparePosition = 1000 } } } });
  }

  [Fact]
  public void Delete() {
    RoundTrip(new DeleteReq { Options = new() { GroupName = "billing", StreamIdentifier = Stream("orders") } });
    RoundTrip(new DeleteReq { Options = new() { GroupName = "billing", All = new Empty() } });
  }

  [Fact]
  public void Read() {
    var request = new ReadReq { Options = new() {
      StreamIdentifier = Stream("orders"), GroupName = "billing", BufferSize = 10, UuidOption = new() { String = new Empty() } } };
    RoundTrip(request);

    var ids = new[] {
      new UUID { Structured = new() { MostSignificantBits = 1, LeastSignificantBits = -2 } },
      new UUID { String = "6f1c2a3e-0000-4000-8000-000000000001" } };
    // Ack shares a oneof with Options, so assigning it clears Options, as the next two asserts
    // show; Ids = { ids } adds both UUID forms.
    request.Ack = new() { Id = ByteString.CopyFromUtf8("orders::billing"), Ids = { ids } };
    Assert.Equal(ReadReq.ContentOneofCase.Ack, request.ContentCase);
    Assert.Null(request.Options);
    RoundTrip(request);

    // Assigning Nack replaces Ack in the same oneof, so the Ack id is read on the right-hand side
    // before Ack is cleared.
    request.Nack = new() { Id = request.Ack.Id, Ids = { ids }, Action = ReadReq.Types.Nack.Types.Action.Park, Reason = "bad data" };
    Assert.Null(request.Ack);
    RoundTrip(request);

    var recorded = new ReadResp.Types.ReadEvent.Types.RecordedEvent {
      Id = ids[1], StreamIdentifier = Stream("orders"), StreamRevision = 3, PreparePosition = 90, CommitPosition = 100,
      Metadata = { ["type"] = "OrderPlaced", ["content-type"] = "application/json" },
      Data = ByteString.CopyFromUtf8("{\"total\":12}") };
    RoundTrip(new ReadResp { Event = new() { Event = recorded, CommitPosition = 100, RetryCount = 2 } });
    // The same RecordedEvent instance fills both Event and Link, and the Empty markers stand where
    // CommitPosition and RetryCount were set in the line above.
    RoundTrip(new ReadResp { Event = new() { Event = recorded, Link = recorded, NoPosition = new Empty(), NoRetryCount = new Empty() } });
    RoundTrip(new ReadResp { SubscriptionConfirmation = new() { SubscriptionId = "orders::billing" } });
  }

  static SubscriptionInfo Info(string source) => new() {
    EventSource = source, GroupName = "billing", Status = "Live", AveragePerSecond = 12, TotalItems = 3400,
    LastCheckpointedEventPosition = "3390", LastKnownEventPosition = "3400", NamedConsumerStrategy = "RoundRobin",
    ParkedMessageCount = 2 };

  [Fact]
  public void GetInfo() {
    var info = Info("orders");
    // i = 1 gives port 1113, one in-flight message and a measurement of 1700; i = 2 gives port
    // 1114, two in flight and 3400.
    for (var i = 1; i <= 2; i++)
      info.Connections.Add(new SubscriptionInfo.Types.ConnectionInfo {
        From = $"127.0.0.1:{1112 + i}", Username = "admin", TotalItems = 1700, InFlightMessages = i, ConnectionName = $"worker-{i}",
        ObservedMeasurements = { new SubscriptionInfo.Types.Measurement { Key = "items", Value = 1700 * i } } });
    RoundTrip(new GetInfoResp { SubscriptionInfo = info });
  }

  [Fact]
  public void ReplayParked() {
    RoundTrip(new ReplayParkedReq { Options = new() { GroupName = "billing", StreamIdentifier = Stream("orders"), StopAt = 100 } });
    RoundTrip(new ReplayParkedReq { Options = new() { GroupName = "billing", All = new Empty(), NoLimit = new Empty() } });
  }

  [Fact]
  public void List() {
    RoundTrip(new ListReq { Options = new() { ListAllSubscriptions = new Empty() } });
    RoundTrip(new ListReq { Options = new() { ListForStream = new() { Stream = Stream("orders") } } });
    RoundTrip(new ListResp { Subscriptions = { Info("orders"), Info("$all") } });
  }

  [Fact]
  public void ShortBytesAndNullStringsAreRefused() {
    var bytes = new DeleteReq { Options = new() { GroupName = "billing", StreamIdentifier = Stream("orders") } }.ToByteArray();
    // Dropping the last byte leaves the length-delimited Options field claiming more bytes than
    // remain, so parsing throws.
    Assert.Throws<InvalidProtocolBufferException>(() => DeleteReq.Parser.ParseFrom(bytes[..^1]));
    // Generated string setters reject null rather than storing it.
    Assert.Throws<ArgumentNullException>(() => new DeleteReq.Types.Options { GroupName = null });
  }
}
