/*
 * Connects the worker to Pub/Sub as a subscriber and removes that subscription when asked. Listen
 * builds a per-worker subscription name from Global.auth.workerId, creates the subscription on the
 * client topic and accepts one that already exists. It then records the id in
 * Global.subscriptionId and starts pulling messages, passing each decoded text to
 * Global.monitor.RunCommand. RemoveSubscription reads that same Global.subscriptionId to delete
 * the subscription, and does nothing while it is null or empty.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Grpc.Core;

namespace calbeTia
{
    public class ClsChannel
    {
        public async Task Listen()
        {
            string subid = "clientQ-worker-" + Global.auth.workerId;

            SubscriptionName subscriptionName = null;
            Global.AddInfo("Wait to listen channel " + subid);
            try
            {
                SubscriberServiceApiClient subscriberService = await new SubscriberServiceApiClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();

                TopicName topicName = TopicName.FromProjectTopic("galroza-server", Global.topicClient);
                // Assigned before the create call, so when creation fails with AlreadyExists the
                // name is still set for the subscriber builder below; any other RpcException
                // propagates out of Listen.
                subscriptionName = new SubscriptionName("galroza-server", subid);

                // The ten-second acknowledgement deadline applies only when this call creates the
                // subscription; an existing subscription keeps its own settings.
                await subscriberService.CreateSubscriptionAsync(subscriptionName, topicName, pushConfig: null, ackDeadlineSeconds: 10);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.AlreadyExists)
            {
                Global.AddInfo($"Subscription {subid} existed. Exception: {ex.StatusCode}");
                Global.AddInfo("*** WARNING: overwrite the existed Subscription " + subid+ ". ***");
            }

            SubscriberClient subscriber = await new SubscriberClientBuilder { SubscriptionName = subscriptionName, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            Global.AddInfo("Listen to " + subid);
            Global.subscriptionId = subid;

            // StartAsync returns a task that completes only when the subscriber stops. Because it
            // is not awaited, Listen returns as soon as pulling begins and the subscriber keeps
            // running in the background.
            Task startTask = subscriber.StartAsync(
                (PubsubMessage message, CancellationToken cancel) =>
                {
                    string data = System.Text.Encoding.UTF8.GetString(message.Data.ToArray());
                    // Blocks until the command finishes, then acks. RunCommand catches its own
                    // exceptions, so every message is acked, including commands that were dropped,
                    // unknown or failed.
                    Global.monitor.RunCommand(data).Wait();
                    return Task.FromResult(SubscriberClient.Reply.Ack);
                });
        }


        internal async Task RemoveSubscription()
        {
            try
            {
                string subId = Global.subscriptionId;
                string projectId = "galroza-server";
                if (!String.IsNullOrEmpty(subId))
                {
                    Global.AddInfo("Wait to remove channel " + subId);
                    // Built synchronously, unlike in Listen; any failure here, including a
                    // subscription that no longer exists, is logged by the catch below and not
                    // rethrown.
                    SubscriberServiceApiClient subscriberService = new SubscriberServiceApiClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();
                    SubscriptionName subscriptionName = new SubscriptionName(projectId, subId);
                    await subscriberService.DeleteSubscriptionAsync(subscriptionName);
                }
            }
            catch (Exception ex)
            {
                Global.AddInfo("Exception: " + ex.Message);
            }
        }
    }
}
