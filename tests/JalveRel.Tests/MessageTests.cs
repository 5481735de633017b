/*
 * Drives the agent's NoSQL and message-queue hooks by calling their static Enter methods and then
 * Leave on the returned hooks. These calls wrap real Redis and RabbitMQ calls, or objects shaped
 * like the client types, and the tests then check the transaction on the thread's context or the
 * uploaded metric JSON. Transaction opens the action a test reads back, and Upload renders it;
 * both helpers are inherited. A consumer hook opens a transaction on the thread context, and the
 * next Enter of the same hook closes it, so each consume test checks that the context is empty
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Messaging;
using System.Text;
using System.Threading;
using JalveRel.Hook.Message;
using JalveRel.Hook.NOSQL;
using JalveRel.IO;
using JalveRel.Metric;
using JalveRel.Tool;
using RabbitMQ.Client;
using StackExchange.Redis;
using Xunit;

namespace JalveRel.Tests
{
    /// <summary>
    /// Needs Redis on 127.0.0.1:6379 and RabbitMQ on 127.0.0.1:5672 (see .ci/run).
    /// </summary>
    public class MessageTests : AgentHome
    {
        /// <summary>The native client's shape: Host, Port and Db.</summary>
        public class RedisNativeClient { public string Host { get { return "cache1"; } } public int Port { get { return 6380; } } public long Db { get { return 2; } } }
        /// <summary>A collection's shape: FullName, Database.Name and Database.Server.Instance.Address.</summary>
        public class Collection { public string FullName { get { return "shop.orders"; } } public Database Database { get { return new Database(); } } }
        public class Database { public string Name { get { return "shop"; } } public Database Server { get { return this; } } public Database Instance { get { return this; } } public string Address { get { return "127.0.0.1:27017"; } } }

        /// <summary>
        /// Runs the call between the hook's Enter and Leave, as the profiler wraps it.
        /// </summary>
        static void Hooked(Func<string, string, object[], object> enter, string method, object target, Action call)
        {
            // dynamic lets one helper call Leave on whichever hook type the given Enter returns;
            // the object array holds only the call's target.
            dynamic hook = enter(method, "", new object[] { target });
            // A null hook means Enter declined the call, so the test fails here rather than at
            // Leave.
            Assert.NotNull((object)hook);
            call();
            // The pause gives each wrapped call a nonzero duration, and the NoSQL test needs that
            // for the sums it checks at the end.
            Thread.Sleep(3);
            hook.Leave((object)null);
        }

        [Fact]
        public void NoSqlCallsAreNamedTimedAndNotNested()
        {
            // The action opened here is the parent that every later NoSQL metric must name:
            // WebAction/URI/nosql-test.
            TAction action = Transaction("nosql-test");
            using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect("127.0.0.1:6379"))
            {
                // Database 3 is the number expected after %2F in the StringSet metric, while the
                // host and port in that name are expected as Unknown:Unknown.
                IDatabase db = redis.GetDatabase(3);
                Hooked(Redis.Enter, "StackExchange.Redis.RedisDatabase::StringSet", db, () => db.StringSet("jalverel", "v"));
                // The assertion runs inside the hooked call, so it also checks that the value
                // written by the previous hooked call is read back.
                Hooked(Redis.Enter, "StackExchange.Redis.RedisDatabase::StringGet", db, () => Assert.Equal("v", (string)db.StringGet("jalverel")));
            }
            // This object's fixed Host, Port and Db give the cache1:6380%2F2 part of the expected
            // Get metric; the call body is empty, so only the hook is timed.
            Hooked(Redis.Enter, "ServiceStack.Redis.RedisNativeClient::Get", new RedisNativeClient(), () => { });
            // A bare object carries no server details, and the expected Memcached metric uses
            // Unknown:Unknown for it.
            Hooked(Memcache.Enter, "Enyim.Caching.MemcachedClient::Store", new object(), () => { });
            // The Find hook is held open while further Enter calls are made, to check that calls
            // made inside it are not recorded.
            object outer = Mongo.Enter("MongoDB.Driver.MongoCollectionImpl::Find", "", new object[] { new Collection() });
            // A Count entered while Find is still open must return null.
            Assert.Null(Mongo.Enter("MongoDB.Driver.MongoCollectionImpl::Count", "", new object[] { new Collection() }));
            // A Redis entry made at this point must also return null.
            Assert.Null(Redis.Enter("StackExchange.Redis.RedisDatabase::StringGet", "", new object[] { new object() }));
            Thread.Sleep(3);
            ((Mongo)outer).Leave((object)null);

            // The sleeps inside each hook make all three sums positive.
            Assert.True(action.sumRedis > 0 && action.sumMemcache > 0 && action.sumMongo > 0);
            string upload = Upload(action);
            // Inside the server part, the slash before the db number is written as %2F, while the
            // slashes between library, server and operation stay plain.
            Assert.Contains("{\"name\":\"Redis/Unknown:Unknown%2F3/StringSet\",\"parent\":\"WebAction/URI/nosql-test\"}", upload);
            Assert.Contains("{\"name\":\"Redis/cache1:6380%2F2/Get\",\"parent\":\"WebAction/URI/nosql-test\"}", upload);
            Assert.Contains("{\"name\":\"Memcached/Unknown:Unknown/Store\",\"parent\":\"WebAction/URI/nosql-test\"}", upload);
            // Only Find appears for MongoDB, and the data array that follows its name must start
            // with 1.
            Assert.Contains("{\"name\":\"MongoDB/127.0.0.1:27017%2Fshop%2Fshop.orders/Find\",\"parent\":\"WebAction/URI/nosql-test\"},[1,", upload);
        }

        [Fact]
        public void RabbitMQPublishAndConsumeCarryTheTransaction()
        {
            // The consume hooks read the application found by the current app name, so its agent,
            // message-queue and secret settings are set first.
            Application consumerApp = Agent.Instance.GetApplication(Strings.GetAppName());
            consumerApp.Config.agent_enabled = true;
            consumerApp.Config.mq_enabled = true;
            consumerApp.Config.jalverel_id_secret = "1#4";
            // With automatic recovery off, the client does not reopen a dropped connection.
            ConnectionFactory factory = new ConnectionFactory { HostName = "127.0.0.1", AutomaticRecoveryEnabled = false };
            using (IConnection connection = factory.CreateConnection())
            using (IModel model = connection.CreateModel())
            {
                // The queue is non-durable, non-exclusive and auto-deleted. The purge removes
                // messages left by earlier runs, so the later get receives this test's message.
                model.QueueDeclare("orders", false, false, true, null);
                model.QueuePurge("orders");

                TAction producer = Transaction("producer-test");
                IBasicProperties properties = model.CreateBasicProperties();
                byte[] body = Encoding.UTF8.GetBytes("order 1");
                // The array mirrors BasicPublish's parameters: model, exchange, routing key,
                // mandatory flag, properties and body. The empty exchange is the default exchange,
                // which routes by queue name.
                object[] publish = { model, "", "orders", false, properties, body };
                // Enter runs before the real publish and gets the same properties object, so what
                // it writes into them travels with the message. The consumer's TransactionId
                // matching the producer's depends on this.
                var hook = (RabbitMQPublish4)RabbitMQPublish4.Enter("RabbitMQ.Client.Impl.ModelBase::BasicPublish", "", publish);
                model.BasicPublish("", "orders", false, properties, body);
                Thread.Sleep(3);
                hook.Leave((object)null);
                string produced = Upload(producer);
                // The produce metric joins the broker's host and port, Queue and the routing key
                // with %2F.
                Assert.Contains("{\"name\":\"Message RabbitMQ/127.0.0.1:5672%2FQueue%2Forders/Produce\",\"parent\":\"WebAction/URI/producer-test\"}", produced);

                // BasicGet does not wait for a message, so the pause gives the broker time to
                // place the published one in the queue.
                Thread.Sleep(200);
                var get = (RabbitMQBasicGet)RabbitMQBasicGet.Enter("RabbitMQ.Client.Impl.ModelBase::BasicGet", "", new object[] { model, "orders", true });
                BasicGetResult result = model.BasicGet("orders", true);
                // Leave receives the real BasicGetResult, and from it the hook opens the consumer
                // transaction on this thread's context.
                get.Leave(result);
                TAction consumer = TAction.GetContextAction();
                // With the default exchange the transaction is named after the queue, whereas in
                // the eventing test a named exchange sets the name.
                Assert.Equal("WebAction/RabbitMQ/Queue%2Forders", consumer.ActionName);
                Assert.Equal(producer.TransactionId, consumer.TransactionId);
                Assert.Equal(TAction.NameLevel.ByMQ, consumer.NamingLevel);
                // message.byte is the body length: "order 1" is 7 bytes in UTF-8.
                Assert.Equal("7", consumer.CustomParams["message.byte"]);
                Assert.InRange(int.Parse(consumer.CustomParams["message.wait"]), 0, 10000);
                // The next get closes the consumer's transaction.
                RabbitMQBasicGet.Enter("RabbitMQ.Client.Impl.ModelBase::BasicGet", "", new object[] { model, "orders", true });
                Assert.Null(TAction.GetContextAction());
            }
        }

        [Fact]
        public void EventingConsumerAndSharedQueueDeliveries()
        {
            Application app = Agent.Instance.GetApplication(Strings.GetAppName());
            app.Config.agent_enabled = true;
            app.Config.mq_enabled = true;
            ConnectionFactory factory = new ConnectionFactory { HostName = "127.0.0.1", AutomaticRecoveryEnabled = false };
            using (IConnection connection = factory.CreateConnection())
            using (IModel model = connection.CreateModel())
            {
                // The same consumer object is passed to the BasicConsume hook and later to the
                // delivery hook.
                object consumer = new RabbitMQ.Client.Events.EventingBasicConsumer(model);
                // The array follows BasicConsume's parameters, with queue invoices and the
                // consumer last; no real consume is started, and only the hook sees the call.
                RabbitMQBasicConsume.Enter("RabbitMQ.Client.Impl.ModelBase::BasicConsume", "", new object[] { model, "invoices", true, "", false, false, null, consumer });
                IBasicProperties properties = model.CreateBasicProperties();
                // The delivery arguments follow HandleBasicDeliver: consumer tag, delivery tag 1,
                // redelivered false, exchange billing, routing key invoices, properties and a
                // 2-byte body.
                object hook = RabbitMQEventingConsumer.Enter("RabbitMQ.Client.Events.EventingBasicConsumer::HandleBasicDeliver", "",
                    new object[] { consumer, "tag", 1UL, false, "billing", "invoices", properties, new byte[] { 1, 2 } });
                TAction action = TAction.GetContextAction();
                // A non-empty exchange names the transaction, so billing is used instead of the
                // invoices routing key.
                Assert.Equal("WebAction/RabbitMQ/Exchange%2Fbilling", action.ActionName);
                Assert.Equal("Message RabbitMQ/127.0.0.1:5672%2FExchange%2Fbilling/Consume", action.MQList[0].MetricName);
                ((RabbitMQEventingConsumer)hook).Leave(new InvalidOperationException("handler failed"));
                // Leaving with an exception closes the transaction and clears the context, yet the
                // action object kept above still holds the error's class name.
                Assert.Null(TAction.GetContextAction());
                Assert.Equal("System.InvalidOperationException", action.Error.ClassName);
            }

            // The dequeue arguments are a bare queue object, a timeout of 100 and a null result
            // slot; no message is delivered.
            var dequeue = (RabbitMQQueueConsumer1)RabbitMQQueueConsumer1.Enter("RabbitMQ.Util.SharedQueue::Dequeue", "", new object[] { new object(), 100, null });
            // Leave takes a bool and an object; the two calls cover true with no value and false
            // with an array.
            dequeue.Leave(true, null);
            dequeue.Leave(false, new object[3]);
            // Neither Leave path may leave a transaction on the context.
            Assert.Null(TAction.GetContextAction());
        }

        [Fact]
        public void MSMQHooksReadTheQueue()
        {
            // The produce side needs only this open transaction; Send is never really called,
            // because the hooked body is empty.
            TAction action = Transaction("msmq-test");
            // The queue object is only constructed, and its leading . host appears in metrics as
            // localhost:1801.
            MessageQueue queue = new MessageQueue(@".\private$\Orders");
            Hooked(MSMQProduce.Enter, "System.Messaging.MessageQueue::Send", queue, () => { });
            string upload = Upload(action);
            // private$ is dropped from the queue path, leaving Orders with its case kept.
            Assert.Contains("{\"name\":\"Message MSMQ/localhost:1801%2FQueue%2FOrders/Produce\",\"parent\":\"WebAction/URI/msmq-test\"}", upload);

            Application app = Agent.Instance.GetApplication(Strings.GetAppName());
            app.Config.agent_enabled = true;
            app.Config.mq_enabled = true;
            // Leaving with a plain object as the received message opens an MSMQ transaction named
            // after the queue.
            var receive = (MSMQConsume)MSMQConsume.Enter("System.Messaging.MessageQueue::Receive", "", new object[] { queue });
            receive.Leave(new object());
            Assert.Equal("WebAction/MSMQ/Queue%2FOrders", TAction.GetContextAction().ActionName);
            // The next receive closes that transaction.
            MSMQConsume.Enter("System.Messaging.MessageQueue::Receive", "", new object[] { queue });
            Assert.Null(TAction.GetContextAction());
        }

        [Theory]
        [InlineData("private$\\orders", "orders")]
        [InlineData("PRIVATE$\\Orders", "Orders")]
        [InlineData("machine\\journal$", "machine")]
        [InlineData("deadletter$", "deadletter")]
        [InlineData("public\\q", "public\\\\q")]
        public void MSMQNames(string name, string expected)
        {
            // In the expected names, a private$ prefix is dropped in both letter cases tested
            // while the rest keeps its case. A trailing journal$ part and a trailing $ are
            // dropped, and a single backslash comes back doubled.
            Assert.Equal(expected, MQ.MSMQName(name));
        }

        [Theory]
        [InlineData(MQ.MessgeType.Queue, "orders", "Message RabbitMQ/h:5672%2FQueue%2Forders/Consume")]
        [InlineData(MQ.MessgeType.Queue, "shop.orders", "Message RabbitMQ/h:5672%2FTopic%2Fshop.orders/Consume")]
        [InlineData(MQ.MessgeType.Queue, "amq.gen-1", "Message RabbitMQ/h:5672%2FQueue%2FTemp/Consume")]
        [InlineData(MQ.MessgeType.Exchange, "billing", "Message RabbitMQ/h:5672%2FExchange%2Fbilling/Consume")]
        public void RabbitMQNames(MQ.MessgeType type, string name, string metric)
        {
            // The type gives Queue or Exchange, but a dotted queue name is expected as Topic and
            // amq.gen-1 as Temp instead of its own name.
            Assert.Equal(metric, new MQ(MQ.Library.RabbitMQ, "h:5672", type, name, MQ.OperationType.Consume, "m").MetricName);
        }

        [Fact]
        public void LocalAndUnknownHostNames()
        {
            // A . host becomes localhost:1801 for MSMQ, and a null host becomes Unknown:Unknown.
            Assert.Equal("Message MSMQ/localhost:1801%2FQueue%2Fq/Produce", new MQ(MQ.Library.MSMQ, ".", MQ.MessgeType.Queue, "q", MQ.OperationType.Produce, "m").MetricName);
            Assert.Equal("Message RabbitMQ/Unknown:Unknown%2FQueue%2Fq/Produce", new MQ(MQ.Library.RabbitMQ, null, MQ.MessgeType.Queue, "q", MQ.OperationType.Produce, "m").MetricName);
        }

        /// <summary>
        /// Shaped like message properties with only a Headers dictionary, which stays null unless
        /// it is set.
        /// </summary>
        public class Properties { public IDictionary<string, object> Headers { get; set; } }

        [Fact]
        public void TrailHeadersAreReadOnlyFromTheSameAccount()
        {
            TAction action = Transaction("trail-test");
            // The send time is set 300 ms in the past, so the Wait read from the s field must be
            // at least 300.
            string sent = (Time.TotalMilliseconds - 300).ToString();
            // Header values are byte arrays; the tenant entry checks that other headers are copied
            // into HttpParams with a Headers. prefix.
            Properties properties = new Properties { Headers = new Dictionary<string, object> {
                { "JalverelID", Encoding.UTF8.GetBytes("1#9;c=1;x=tx1;e=ext1;s=" + sent) },
                { "tenant", Encoding.UTF8.GetBytes("a") } } };
            MQ mq = new MQ(MQ.Library.RabbitMQ, "h:5672", MQ.MessgeType.Queue, "q", MQ.OperationType.Consume, "m");
            // The empty exchange and a dotted routing key give the Topic%2Fjobs.daily name, and
            // the trail's x field replaces the action's TransactionId.
            mq.RabbitMQAction("", "jobs.daily", properties, new byte[3], action);
            Assert.Equal("tx1", action.TransactionId);
            Assert.InRange(mq.Wait, 300, 5000);
            Assert.Equal("WebAction/RabbitMQ/Topic%2Fjobs.daily", action.ActionName);
            Assert.Equal("a", action.HttpParams["Headers.tenant"]);

            TAction other = Transaction("trail-other");
            // With a different secret the same headers are ignored, so no transaction parent is
            // taken from them.
            other.Config.jalverel_id_secret = "2#1";
            new MQ(MQ.Library.RabbitMQ, "h:5672", MQ.MessgeType.Queue, "q", MQ.OperationType.Consume, "m").RabbitMQAction("", "q", properties, null, other);
            Assert.Null(other.TransactionParent);
            // Clearing the thread's context keeps this action from reaching later tests on the
            // same thread.
            TAction.ClearContextAction(null);
        }

        [Fact]
        public void PublishWritesTheTrailHeader()
        {
            TAction action = Transaction("header-test");
            // Headers starts null, so RabbitMQHeader has to create the dictionary before it adds
            // the trail.
            Properties properties = new Properties();
            MQ mq = new MQ(MQ.Library.RabbitMQ, "h:5672", MQ.MessgeType.Queue, "q", MQ.OperationType.Produce, "m");
            mq.RabbitMQHeader(properties, action);
            string trail = (string)properties.Headers["JalverelID"];
            // Only the prefix is fixed, because the s value that follows is a time and varies.
            Assert.StartsWith("1#3;c=1;x=" + action.TransactionId + ";e=" + mq.ExternalId + ";s=", trail);
            TAction.ClearContextAction(null);
        }
    }
}
