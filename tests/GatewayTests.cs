/*
 * Tests the gateway on the in-process bus that all services in the process share. The tests cover
 * requests that reach an actor by message name, unclaimed requests that come back as basic
 * returns, and a stopped actor that gets nothing more. They also cover synchronous calls that
 * return the reply, throw when no service takes the request, or time out, and AwaitTermination,
 * which must block until the actor system ends.
 */
using System;
using System.Threading.Tasks;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Exceptions;
using Xunit;

namespace NationalInstruments.Skyline.AkkaUtilities.Tests
{
    public class GatewayTests : ShellTestKit
    {
        [Fact]
        public void Actor_GetsMessagesByName_AndUnclaimedRequestsAsBasicReturns()
        {
            var actor = Sys.ActorOf(Props.Create(() => new BusActor(TestActor)));
            actor.Tell(new WorkRequest());
            // The actor's first reply is a string that the next assertion expects to equal the
            // correlation id of the request it forwarded.
            var id = ExpectMsg<string>();

            Assert.Equal(id, ExpectMsg<GenericMessage>(m => m.MessageName == nameof(WorkRequest)).Message.CorrelationId);
            // No handler takes this request, so the test expects it back at the test actor as a
            // basic return, still carrying "id-1".
            Gateway.PublishRequest(new UnclaimedRequest(), "id-1");
            Assert.Equal("id-1", ExpectMsg<GenericMessage>(m => m.MessageName == nameof(UnclaimedRequest)).Message.CorrelationId);
            actor.Tell(new Notice());
            ExpectMsg<GenericMessage>(m => m.MessageName == nameof(Notice));
        }

        [Fact]
        public void StoppedActor_IsUnregistered()
        {
            var actor = Sys.ActorOf(Props.Create(() => new BusActor(TestActor)));
            Watch(actor);
            Sys.Stop(actor);
            ExpectTerminated(actor);
            // Subscribing to dead letters only after the actor has stopped means that a request
            // still routed to it would show up here, and the 300 ms silence would fail.
            Sys.EventStream.Subscribe(TestActor, typeof(Akka.Event.DeadLetter));

            Gateway.PublishRequest(new WorkRequest(), "id-2");

            ExpectNoMsg(TimeSpan.FromMilliseconds(300));
        }

        [Fact]
        public void SynchronousMessages_ReturnReply_OrThrow()
        {
            Gateway.RegisterInstanceMessage(typeof(WorkRequest), m => Gateway.PublishResponse(new Reply { CorrelationId = m.Message.CorrelationId }));
            Gateway.RegisterWorkMessage(typeof(Ping), m => Gateway.PublishGenericResponse((Ping)m.Message, new Error("busy")));

            Assert.Equal(nameof(Reply), Gateway.PublishSynchronousMessage(new WorkRequest()).MessageName);
            // The Ping handler answers with an Error of "busy", and the routed synchronous call
            // returns that GenericResponse as it is.
            Assert.Equal("busy", Gateway.PublishSynchronousMessage(new Ping()).Error.Message);
            // Nothing takes UnclaimedRequest yet, so the publish finds no taker and the call
            // throws before it waits.
            Assert.Throws<BasicReturnMessageException>(() => Gateway.PublishSynchronousMessage(new UnclaimedRequest()));
            Gateway.RegisterWorkMessage(typeof(UnclaimedRequest), m => { });
            // The handler is now registered but never answers, so the publish succeeds and the 100
            // ms wait ends in a TimeoutException.
            Assert.Throws<TimeoutException>(() => Gateway.PublishSynchronousMessage(new UnclaimedRequest(), 100));
        }

        [Fact]
        public async Task AwaitTermination_ReturnsWhenTheActorSystemEnds()
        {
            // AwaitTermination blocks, so it runs on a pool thread, and after 300 ms it must still
            // be waiting.
            var waiter = Task.Run(Gateway.AwaitTermination);
            await Task.Delay(300);
            Assert.False(waiter.IsCompleted);

            Shutdown();

            // If the waiter does not finish within five seconds, WhenAny returns the delay task
            // instead and Assert.Same fails.
            Assert.Same(waiter, await Task.WhenAny(waiter, Task.Delay(5000)));
        }
    }
}
