// Builds a CreateReq and a ReadReq for a stream and a group, shows each as JSON with its size,
// reads the bytes back, and lists the service's RPCs from the descriptor.
using System;
using EventStore.Client;
using EventStore.Client.PersistentSubscriptions;
using Google.Protobuf;

if (args.Length != 2) {
  Console.Error.WriteLine("usage: dotnet run --project example -- <stream> <group>");
  return 1;
}
var stream = new StreamIdentifier { StreamName = args[0] };

Show(new CreateReq { Options = new() {
  GroupName = args[1],
  Stream = new() { StreamIdentifier = stream, Start = new Empty() },
  Settings = new() { MaxRetryCount = 10, MessageTimeoutMs = 30000, CheckpointAfterMs = 2000, ConsumerStrategy = "RoundRobin" } } });
Show(new ReadReq { Options = new() {
  StreamIdentifier = stream, GroupName = args[1], BufferSize = 10, UuidOption = new() { String = new Empty() } } });

Console.WriteLine("RPCs:");
foreach (var method in ReadReq.Descriptor.File.Services[0].Methods)
  Console.WriteLine($"  {method.Name}({method.InputType.Name}) returns {method.OutputType.Name}");
return 0;

static void Show(IMessage message) {
  var bytes = message.ToByteArray();
  var equal = message.Equals(message.Descriptor.Parser.ParseFrom(bytes));
  Console.WriteLine($"{message.Descriptor.Name}, {bytes.Length} bytes: {JsonFormatter.Default.Format(message)}");
  Console.WriteLine($"  read back from bytes: {(equal ? "equal" : "NOT equal")}");
}
