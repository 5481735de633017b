/*
 * Process-wide lookup tables for the RabbitMQ consumer hooks. One maps a consumer hash to its
 * [machine, queue] pair, and the other maps a queue object hash to a consumer hash. SetConsumer
 * keeps the first pair stored for a key, while SetQueue overwrites. Lookups return null or 0 when
 * the key is absent.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace JalveRel.Hook.Message
{
    public class MQGlobal
    {
		static ConcurrentDictionary<int, string[]> consumer2info = new ConcurrentDictionary<int, string[]>();
		static ConcurrentDictionary<int, int> queue2consumer = new ConcurrentDictionary<int, int>();


		public static void SetConsumer(int key, string[] value)
		{
			consumer2info.TryAdd(key, value);
		}

		public static string[] GetConsumer(int key)
        {
			string[] value;
			if (!consumer2info.TryGetValue(key, out value))
			{
				return null;
			}
			return value;
		}


		public static void SetQueue(int key, int value)
		{
			queue2consumer[key] = value;
		}

		public static int GetQueue(int key)
		{
			int value;
			if (!queue2consumer.TryGetValue(key, out value))
			{
				return 0;
			}
			return value;
		}
	}
}
