// Part of the stand-in server: the Pub/Sub service, built on the service bases that
// Google.Cloud.PubSub.V1 holds. A subscription receives each message published to its topic after
// it was made; a message stays outstanding until it is acknowledged, and a zero ack deadline
// hands it back for delivery.
using System.Threading.Channels;
using Google.Cloud.PubSub.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace StandIn
{
    public class PubSub
    {
        public const string ClientTopic = "projects/galroza-server/topics/clientQ";
        const string ServerTopic = "serverQ";

        public class Sub
        {
            public string Topic;
            public Channel<PubsubMessage> Queue = Channel.CreateUnbounded<PubsubMessage>();
            public Dictionary<string, PubsubMessage> Outstanding = new Dictionary<string, PubsubMessage>();
        }

        readonly Dictionary<string, Sub> _subs = new Dictionary<string, Sub>();
        long _lastId = 0;

        public List<string> Publish(string topic, IEnumerable<PubsubMessage> messages)
        {
            var ids = new List<string>();
            lock (_subs)
            {
                foreach (var message in messages)
                {
                    var copy = message.Clone();
                    copy.MessageId = (++_lastId).ToString();
                    copy.PublishTime = Timestamp.FromDateTime(DateTime.UtcNow);
                    ids.Add(copy.MessageId);
                    if (TopicName.Parse(topic).TopicId == ServerTopic)
                        Console.WriteLine(copy.Data.ToStringUtf8());
                    foreach (var sub in _subs.Values.Where(s => s.Topic == topic))
                        sub.Queue.Writer.TryWrite(copy);
                }
            }
            return ids;
        }

        public void Create(Subscription subscription)
        {
            lock (_subs)
            {
                if (_subs.ContainsKey(subscription.Name))
                    throw new RpcException(new Status(StatusCode.AlreadyExists, "Subscription already exists"));
                _subs[subscription.Name] = new Sub { Topic = subscription.Topic };
            }
        }

        public void Delete(string name)
        {
            lock (_subs)
            {
                if (!_subs.Remove(name, out var sub))
                    throw new RpcException(new Status(StatusCode.NotFound, "Subscription does not exist"));
                sub.Queue.Writer.TryComplete();
            }
        }

        public Sub Get(string name)
        {
            lock (_subs)
                return _subs.TryGetValue(name, out var sub) ? sub : throw new RpcException(new Status(StatusCode.NotFound, "Subscription does not exist"));
        }

        public string Deliver(Sub sub, PubsubMessage message)
        {
            lock (_subs)
            {
                string ackId = (++_lastId).ToString();
                sub.Outstanding[ackId] = message;
                return ackId;
            }
        }

        /// <summary>
        /// Acknowledged messages are done; with a zero deadline they are delivered again.
        /// </summary>
        public void Settle(string name, IEnumerable<string> ackIds, bool redeliver)
        {
            var sub = Get(name);
            lock (_subs)
            {
                foreach (var ackId in ackIds)
                    if (sub.Outstanding.Remove(ackId, out var message) && redeliver)
                        sub.Queue.Writer.TryWrite(message);
            }
        }
    }

    public class PublisherService(PubSub pubsub) : Publisher.PublisherBase
    {
        public override Task<PublishResponse> Publish(PublishRequest request, ServerCallContext context) =>
            Task.FromResult(new PublishResponse { MessageIds = { pubsub.Publish(request.Topic, request.Messages) } });
    }

    public class SubscriberService(PubSub pubsub) : Subscriber.SubscriberBase
    {
        public override Task<Subscription> CreateSubscription(Subscription request, ServerCallContext context)
        {
            pubsub.Create(request);
            return Task.FromResult(request);
        }

        public override Task<Empty> DeleteSubscription(DeleteSubscriptionRequest request, ServerCallContext context)
        {
            pubsub.Delete(request.Subscription);
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> Acknowledge(AcknowledgeRequest request, ServerCallContext context)
        {
            pubsub.Settle(request.Subscription, request.AckIds, false);
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> ModifyAckDeadline(ModifyAckDeadlineRequest request, ServerCallContext context)
        {
            pubsub.Settle(request.Subscription, request.AckIds, request.AckDeadlineSeconds == 0);
            return Task.FromResult(new Empty());
        }

        public override async Task StreamingPull(IAsyncStreamReader<StreamingPullRequest> requestStream,
            IServerStreamWriter<StreamingPullResponse> responseStream, ServerCallContext context)
        {
            if (!await requestStream.MoveNext()) return;
            string name = requestStream.Current.Subscription;
            var sub = pubsub.Get(name);
            _ = Task.Run(async () =>
            {
                try
                {
                    do
                    {
                        var request = requestStream.Current;
                        pubsub.Settle(name, request.AckIds, false);
                        pubsub.Settle(name, request.ModifyDeadlineAckIds.Where((_, i) => request.ModifyDeadlineSeconds[i] == 0), true);
                    } while (await requestStream.MoveNext());
                }
                catch (Exception)
                {
                    // the stream ended or the subscription was deleted
                }
            });
            try
            {
                await foreach (var message in sub.Queue.Reader.ReadAllAsync(context.CancellationToken))
                {
                    var received = new ReceivedMessage { AckId = pubsub.Deliver(sub, message), Message = message };
                    await responseStream.WriteAsync(new StreamingPullResponse { ReceivedMessages = { received } });
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
