/*
 * Holds one synchronous script queue with idle expiry, cancellation by message id and a shutdown
 * event. It also defines WCF web behaviour: a configuration element that builds a web HTTP
 * behaviour whose replies are serialized with Newtonsoft JSON, and a message inspector that adds
 * configured headers to each reply. Enqueue, DequeueHead and CancelMessage all lock on the queue
 * object itself, and IsExpired reads and refreshes the idle clock that Enqueue sets. The
 * configuration element copies its two converter flags into the behaviour, which hands them to the
 * reply formatter; under Mono that formatter delegates building the final message to the base
 * formatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DM.Library;
using DM.Library.Collections.Threaded;
using DM.Library.Domain;

namespace DM.Service
{
    public class SyncQueueDefinition
    {
        //Cancel Message request
        public enum SyncQueueRequestEnum
        {
            None,
            CancelMessage,
            CancelQueue
        };

        /// <summary>
        /// Zero disables expiry in IsExpired.
        /// </summary>
        public long IdleTimeInMinutesBeforeTerminating { get { return _idleTimeInMinutesBeforeTerminating; } set { _idleTimeInMinutesBeforeTerminating = value; } }

        public SyncQueueRequestEnum Request { get; set; }
        public EventWaitHandle QueueAlive { get; set; }

        /// <summary>
        /// Idle clock: it is set on every enqueue and on any IsExpired call that finds work queued.
        /// </summary>
        DateTimeOffset _QueueTime = DateTimeOffset.Now;
        long _idleTimeInMinutesBeforeTerminating=3;
        /// <summary>
        /// Counts every enqueue over the queue's life; cancels and dequeues never lower it, so it
        /// is not the current length.
        /// </summary>
        long _MessageCount;
        public string Name { get; set; }
        public event EventHandler Shutdown;

        /// <summary>
        /// The default of three minutes matches the field initializer; passing 0 gives a queue that
        /// never expires.
        /// </summary>
        public SyncQueueDefinition(long idleTimeInMinutesBeforeTerminating=3)
        {
            _idleTimeInMinutesBeforeTerminating = idleTimeInMinutesBeforeTerminating;
            SyncMessageQueue = new TQueue<ScriptExecutionArgs>();
            // A fresh GUID names the handle, so each queue gets a distinct name; in manual-reset
            // mode, once set, it stays set until it is reset.
            QueueAlive = SyncEventFactory2.OpenOrCreate(Guid.NewGuid().ToString(), false, EventResetMode.ManualReset);
            Request = SyncQueueRequestEnum.None;
        }

        /// <summary>
        /// Expired means empty and untouched for longer than the idle limit. Example: with a limit
        /// of 3, a last enqueue at 10:00 and an empty queue since, the gap at 10:02 is 2 and the
        /// queue lives; at 10:03:30 the gap is 3.5 and it is expired. A non-empty queue resets the
        /// clock, so a queue holding work is never expired.
        /// </summary>
        public bool IsExpired()
        {
            if (_idleTimeInMinutesBeforeTerminating == 0)
                return false;

            if (SyncMessageQueue.Count > 0)
            {
                _QueueTime = DateTimeOffset.UtcNow;
            }
            return (DateTimeOffset.UtcNow - _QueueTime).TotalMinutes > _idleTimeInMinutesBeforeTerminating;
        }

        public bool FindMessage(long id)
        {
            // Scans a snapshot, so the answer reflects the queue at that instant and may be stale
            // by the time the caller acts.
            foreach (var item in SyncMessageQueue.ToArray())
            {
                if (item.Message.Id == id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the cancelled message, or null when no queued item has that id, in which case
        /// the queue is left untouched. Every matching item is marked and dropped, and if ids
        /// repeat, the last match is returned. The remaining items go back in their original order.
        /// </summary>
        public DispatchMessage CancelMessage(long id)
        {
            DispatchMessage message = null;
            List<ScriptExecutionArgs> list = new List<ScriptExecutionArgs>();
            // The snapshot, clear and refill hold the queue's lock, which Enqueue and DequeueHead
            // also take, so no message is lost or put back meanwhile.
            lock (SyncMessageQueue)
            {
                foreach (var item in SyncMessageQueue.ToArray())
                {
                    if (item.Message.Id == id)
                    {
                        message = item.Message;
                        message.Status = ScriptStatusEnum.Cancelled.ToString();
                        message.Errors = "Message cancelled by user";
                    }
                    else
                        list.Add(item);
                }
                if (message != null)
                {
                    // The queue is rebuilt only after a match, its contents replaced by the kept
                    // items.
                    SyncMessageQueue.DequeueAll();
                    SyncMessageQueue.EnqueueAll(list);
                }
            }
            return message;
        }


        public Thread SyncQueueThread { get; set; }
        public long MessageCount { get { return _MessageCount; } }

        public void Enqueue(ScriptExecutionArgs se)
        {
            _QueueTime = DateTimeOffset.UtcNow;
            _MessageCount++;
            lock (SyncMessageQueue) SyncMessageQueue.Enqueue(se);
        }

        /// <summary>
        /// Guarded by locking this object itself in Enqueue, DequeueHead and CancelMessage.
        /// </summary>
        internal TQueue<ScriptExecutionArgs> SyncMessageQueue;

        /// <summary>
        /// Removes the head when it is still the given message: a cancel may have taken that
        /// message out, or emptied the queue, while it ran.
        /// </summary>
        internal void DequeueHead(ScriptExecutionArgs head)
        {
            lock (SyncMessageQueue)
            {
                // Compares by reference. A cancel puts surviving items back as the same objects in
                // the same order, so an uncancelled head is still found and removed, while a
                // cancelled one is not.
                if (SyncMessageQueue.Count > 0 && SyncMessageQueue.Peek() == head)
                    SyncMessageQueue.Dequeue();
            }
        }

        public virtual void OnShutdown(EventArgs e)
        {
            // The local copy stops a handler removed on another thread, between the null check and
            // the call, from causing a null invocation.
            var handler = Shutdown;
            if (handler != null) handler(this, e);
        }
    }

    public class WebHttpNewtonJsonElement : System.ServiceModel.Configuration.BehaviorExtensionElement
    {
        /// <summary>
        /// Read from the attribute of the same name on the behaviour extension in configuration.
        /// </summary>
        [System.Configuration.ConfigurationProperty("enableStringEnumConverter")]
        public bool EnableStringEnumConverter { get { return (bool)this["enableStringEnumConverter"]; } set { this["enableStringEnumConverter"] = value; } }

        [System.Configuration.ConfigurationProperty("enableIsoDateTimeConverter")]
        public bool EnableIsoDateTimeConverter { get { return (bool)this["enableIsoDateTimeConverter"]; } set { this["enableIsoDateTimeConverter"] = value; } }

        public override Type BehaviorType
        {
            get
            {
                return typeof(WebHttpJsonBehavior);
            }
        }
        /// <summary>
        /// Requests are taken in wrapped form and replies go out as JSON, with automatic format
        /// selection off so the request's Accept header can't switch the format.
        /// </summary>
        protected override object CreateBehavior()
        {
            return new WebHttpJsonBehavior
            {
                DefaultBodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest,
                DefaultOutgoingResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json,
                AutomaticFormatSelectionEnabled = false,
                EnableIsoDateTimeConverter = EnableIsoDateTimeConverter,
                EnableStringEnumConverter = EnableStringEnumConverter
            };
        }

        public class WebHttpJsonBehavior : System.ServiceModel.Description.WebHttpBehavior
        {
            internal bool EnableStringEnumConverter;
            internal bool EnableIsoDateTimeConverter;

            /// <summary>
            /// Only replies use MessageFormatter; requests keep the base WebHttpBehavior formatter,
            /// which is why DeserializeRequest can throw.
            /// </summary>
            protected override System.ServiceModel.Dispatcher.IDispatchMessageFormatter GetReplyDispatchFormatter(System.ServiceModel.Description.OperationDescription operationDescription, System.ServiceModel.Description.ServiceEndpoint endpoint)
            {
                // Under Mono the base reply formatter sends the JSON stream (see SerializeReplyMono).
                return new MessageFormatter(this.EnableStringEnumConverter, this.EnableIsoDateTimeConverter)
                { MonoReplyFormatter = Type.GetType("Mono.Runtime") != null ? base.GetReplyDispatchFormatter(operationDescription, endpoint) : null };
            }

            protected override void AddServerErrorHandlers(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.EndpointDispatcher endpointDispatcher)
            {
                base.AddServerErrorHandlers(endpoint, endpointDispatcher);
                // Mono is detected by the presence of the Mono.Runtime type; the extra handler is
                // added after the base ones.
                if (Type.GetType("Mono.Runtime") != null)
                    endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new WCF.MonoErrorHandler());
            }

            internal class MessageFormatter : System.ServiceModel.Dispatcher.IDispatchMessageFormatter
            {
                Newtonsoft.Json.JsonSerializer serializer;
                internal System.ServiceModel.Dispatcher.IDispatchMessageFormatter MonoReplyFormatter;

                internal MessageFormatter(bool enableStringEnumConverter, bool enableIsoDateTimeConverter)
                {
                    serializer = new Newtonsoft.Json.JsonSerializer();
                    // Ignore skips a property that would refer back to an object already being
                    // written, instead of throwing on the loop.
                    serializer.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

                    if (enableStringEnumConverter)
                    {
                        // Writes enums as their names rather than numbers.
                        serializer.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
                    }

                    if (enableIsoDateTimeConverter)
                    {
                        // Writes dates in ISO 8601 form.
                        serializer.Converters.Add(new Newtonsoft.Json.Converters.IsoDateTimeConverter());
                    }
                }

                public void DeserializeRequest(System.ServiceModel.Channels.Message message, object[] parameters)
                { throw new NotSupportedException("This formatter only serializes replies."); }


                /// <summary>
                /// Serializes the result to UTF-8 JSON in memory. Flush pushes the writer buffers
                /// into the stream, and the rewind lets the reply read it from the start.
                /// </summary>
                public System.ServiceModel.Channels.Message SerializeReply(System.ServiceModel.Channels.MessageVersion messageVersion, object[] parameters, object result)
                {
                    var ms = new System.IO.MemoryStream();
                    var writer = new Newtonsoft.Json.JsonTextWriter(new System.IO.StreamWriter(ms, System.Text.Encoding.UTF8));
                    serializer.Serialize(writer, result);
                    writer.Flush();
                    ms.Seek(0, System.IO.SeekOrigin.Begin);

                    // Set only under Mono, by GetReplyDispatchFormatter.
                    if (MonoReplyFormatter != null)
                        return SerializeReplyMono(messageVersion, parameters, ms);
                    return CreateStreamResponse(ms);
                }

                // Mono's WebOperationContext has no CreateStreamResponse: this method is never compiled there.
                static System.ServiceModel.Channels.Message CreateStreamResponse(System.IO.MemoryStream ms)
                {
                    // Needs the current web operation context, so it works only while a WCF web
                    // request is being answered.
                    return System.ServiceModel.Web.WebOperationContext.Current.CreateStreamResponse(ms, "application/json");
                }

                // Mono's own reply formatter sends a Stream result as the raw body; the content type is then set to JSON.
                System.ServiceModel.Channels.Message SerializeReplyMono(System.ServiceModel.Channels.MessageVersion messageVersion, object[] parameters, System.IO.MemoryStream ms)
                {
                    var reply = MonoReplyFormatter.SerializeReply(messageVersion, parameters, ms);
                    ((System.ServiceModel.Channels.HttpResponseMessageProperty)reply.Properties[System.ServiceModel.Channels.HttpResponseMessageProperty.Name]).Headers[System.Net.HttpResponseHeader.ContentType] = "application/json";
                    return reply;
                }
            }
        }

    }

    /// <summary>
    /// Implementation of a CustomHeader to help with CORS
    /// </summary>
    public class CustomHeaderMessageInspector : System.ServiceModel.Dispatcher.IDispatchMessageInspector
    {
        private Dictionary<string, string> requiredHeaders;

        public CustomHeaderMessageInspector(Dictionary<string, string> headers)
        {
            // A null map becomes empty, so BeforeSendReply then adds nothing.
            this.requiredHeaders = headers ?? new Dictionary<string, string>();
        }

        public object AfterReceiveRequest(
            ref System.ServiceModel.Channels.Message request,
            System.ServiceModel.IClientChannel channel,
            System.ServiceModel.InstanceContext instanceContext)
        {
            // Does nothing with the request; the null correlation state reaches BeforeSendReply,
            // which ignores it.
            return null;
        }

        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply,
            object correlationState)
        {
            // "httpResponse" is the name under which WCF stores HttpResponseMessageProperty.
            var httpHeader =
              reply.Properties["httpResponse"] as
              System.ServiceModel.Channels.HttpResponseMessageProperty;

            foreach (var Header in this.requiredHeaders)
            {
                // Each configured pair is added to every reply.
                httpHeader.Headers.Add(Header.Key, Header.Value);
            }
        }

    }
}
