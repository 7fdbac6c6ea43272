/*
 * Reads the generated descriptor for persistentsubscriptions.proto and checks its file name and
 * its one dependency. It then checks that the single service declares eight RPCs in a fixed order,
 * each with the expected request and reply CLR types.
 */
using System;
using System.Linq;
using EventStore.Client;
using EventStore.Client.PersistentSubscriptions;
using Xunit;

public class DescriptorTests {
  [Fact]
  public void DescribesTheServiceAndItsMessages() {
    var file = CreateReq.Descriptor.File;
    Assert.Equal("persistentsubscriptions.proto", file.Name);
    Assert.Equal("shared.proto", Assert.Single(file.Dependencies).Name);

    var service = Assert.Single(file.Services);
    Assert.Equal("PersistentSubscriptions", service.Name);
    var expected = new (string Name, Type Request, Type Reply)[] {
      ("Create", typeof(CreateReq), typeof(CreateResp)),
      ("Update", typeof(UpdateReq), typeof(UpdateResp)),
      ("Delete", typeof(DeleteReq), typeof(DeleteResp)),
      ("Read", typeof(ReadReq), typeof(ReadResp)),
      ("GetInfo", typeof(GetInfoReq), typeof(GetInfoResp)),
      ("ReplayParked", typeof(ReplayParkedReq), typeof(ReplayParkedResp)),
      ("List", typeof(ListReq), typeof(ListResp)),
      ("RestartSubsystem", typeof(Empty), typeof(Empty)),
    };
    Assert.Equal(expected, service.Methods.Select(m => (m.Name, m.InputType.ClrType, m.OutputType.ClrType)));
    // Only Read may stream, and it streams in both directions; every other method must be neither
    // client- nor server-streaming.
    Assert.All(service.Methods, m => Assert.Equal((m.Name == "Read", m.Name == "Read"), (m.IsClientStreaming, m.IsServerStreaming)));
  }
}
