/*
 * Keeps an in-memory list of per-order records that is loaded once from data.json in the plugin's
 * data storage directory and written back to that file by Save. Callers add, look up, filter and
 * update records by order id. Most setters change memory only, so their changes reach disk only
 * when Save runs; SetBenefits saves on its own. Every access goes through the data property, which
 * reads or replaces the one shared list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;

namespace Resto.Front.Api.LanleRa
{
	public static class Storage
	{
		private static List<GarvoliaData> _data;
		private static List<GarvoliaData> data
		{
			get
			{
				return GetDataLock();
			}
			set
			{
				_data = GetValueLock(value);
			}
		}
		private static object _lock = new object();
		/// <summary>
		/// Runs on first use of Storage, so PluginContext.Integration must already be available at
		/// that point.
		/// </summary>
		static Storage()
		{
			var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");

			var rawData = File.Exists(path);

			if (!rawData)
			{
				data = new List<GarvoliaData>();
			}
			else
			{
				data = JsonConvert.DeserializeObject<List<GarvoliaData>>(File.ReadAllText(path));
            }

			// A file holding the JSON text null deserializes to null, so this falls back to an
			// empty list and later calls never see a null list.
			if (data == null)
			{
				data = new List<GarvoliaData>();
			}
		}

		public static void AddData(GarvoliaData item)
		{
			data.Add(item);
		}

		public static void RemoveData(Guid OrderId)
		{
			// Removes every record with this id, including duplicates added by AddData.
			data.RemoveAll(a => a.orderId == OrderId);
		}

		public static void Save()
		{
			PluginLog.StartMethod(PluginContext.Log);
			var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
			var json = JsonConvert.SerializeObject(data);
			File.WriteAllText(path, json);
			PluginLog.FinishMethod(PluginContext.Log);
		}

		internal static GarvoliaData GetData(Guid OrderId)
		{
			PluginLog.StartMethod(PluginContext.Log);
            var result = data.FirstOrDefault(a => a.orderId == OrderId);
			PluginLog.FinishMethod(PluginContext.Log);
			return result;
		}

		internal static List<GarvoliaData> GetData(bool? processed = null)
		{
			// A null filter returns all records. Otherwise, records whose processed is unset match
			// neither true nor false, so GetData(false) skips a record with processed null. The
			// result is a new list, but it holds the same record objects.
			return data.Where(a => !processed.HasValue || (a.processed.HasValue == true && a.processed.Value == processed.Value)).ToList();
        }

		internal static List<GarvoliaData> GetDataForCancel(bool? canceled = null)
		{
			return data.Where(a => !canceled.HasValue || (a.canceled.HasValue == true && a.canceled.Value == canceled.Value)).ToList();
		}

		internal static void RemoveAllData()
		{
			// Clears memory only; data.json keeps the old records until Save runs.
			data = new List<GarvoliaData>();
		}

		internal static void SetProcessed(Guid id, bool processed)
		{
			// Only the first record with this id is updated, and an unknown id is ignored.
			if (data.FirstOrDefault(a => a.orderId == id) != null)
			{
				data.FirstOrDefault(a => a.orderId == id).processed = processed;
			}
		}

		internal static void AddRedeem(Guid id, List<string> codes, List<string> giftCodes)
		{
			if (data.FirstOrDefault(a => a.orderId == id) != null)
			{
				data.FirstOrDefault(a => a.orderId == id).codes = codes;
				data.FirstOrDefault(a => a.orderId == id).giftCodes = giftCodes;
			}
		}

		internal static void SetBenefits(Guid id, GetBenefitsResponse response)
		{
			PluginLog.StartMethod(PluginContext.Log, "SetBenefits for order: " + id);
			if (data.FirstOrDefault(a => a.orderId == id) != null)
			{
				data.FirstOrDefault(a => a.orderId == id).benefits = response;
			}
			// Writes the whole list to disk, even when no record matched.
			Save();
			PluginLog.FinishMethod(PluginContext.Log);
		}

		internal static void AddPayment(Guid id, List<PaymentResponse> response)
		{
			// Appends to an existing payments list. Otherwise the caller's list itself is stored,
			// so later AddPayment calls append into that same list.
			if (data.FirstOrDefault(a => a.orderId == id).payments != null)
			{
				data.FirstOrDefault(a => a.orderId == id)?.payments.AddRange(response);
			}
			else
			{
				data.FirstOrDefault(a => a.orderId == id).payments = response;
			}
		}
		internal static void SetPayment(Guid id, List<PaymentResponse> response)
		{
			if (data.FirstOrDefault(a => a.orderId == id) != null)
			{
				data.FirstOrDefault(a => a.orderId == id).payments = response;
			}
		}
		internal static void SetResponse(Guid id, SumbitPurchaseResponse response)
		{
			if (data.FirstOrDefault(a => a.orderId == id) != null)
			{
				data.FirstOrDefault(a => a.orderId == id).response = response;
			}
		}
		internal static void SetCanceled(Guid id, bool canceled)
		{
			if (data.FirstOrDefault(a => a.orderId == id) != null)
			{
				data.FirstOrDefault(a => a.orderId == id).canceled = canceled;
			}
		}
		internal static void SetRequest(Guid id, SubmitPurchaseRequest request)
		{
			if (data.FirstOrDefault(a => a.orderId == id) != null)
			{
				data.FirstOrDefault(a => a.orderId == id).request = request;
			}
		}

		
		private static List<GarvoliaData> GetDataLock()
		{
			lock (_lock)
			{
				return _data;
			}
		}

		private static List<GarvoliaData> GetValueLock(List<GarvoliaData> value)
		{
			lock (_lock)
			{
				return value;
			}
		}
	}
}
