/*
 * Keeps per-order loyalty state as GarvoliaData records, held through GarvoliaDataEntity objects
 * keyed by order id in the host's custom data. Every public method runs its body through
 * ExecuteDatabaseOperation, which holds one static lock and logs, then rethrows, any failure.
 * Updates follow one read-modify-write pattern: Find the entity, turn it into GarvoliaData with
 * AsGarvoliaData, change one field, then assign the result of AsString back to BytesData. The
 * setters do nothing when Find returns null, so a record must already exist for them to take
 * effect.
 */
using Resto.Front.Api.LanleRa.DAL.Entities;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Resto.Front.Api.LanleRa.Storages
{
    /// <summary>
    /// Implements IStorageService; the injected settings service is read only by SetBenefits.
    /// </summary>
    internal class StorageService : IStorageService
    {   readonly ISettingsService _settings;   
        /// <summary>
        /// Static, so every StorageService instance shares one lock and storage calls are
        /// serialized across instances, not just per object.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly ILog _log = PluginContext.Log;

        public StorageService(ISettingsService settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Records live in the host's custom data under "requestData_" plus the order id, flags included.
        /// </summary>
        private static GarvoliaDataEntity Find(Guid id)
        {
            // The entity is built from the id alone; a record counts as present only when its
            // BytesData is non-null, otherwise null is returned, which every caller treats as no
            // record.
            var entity = new GarvoliaDataEntity { Id = id };
            return entity.BytesData is null ? null : entity;
        }

        /// <summary>
        /// Takes each custom-data key with the record prefix and parses the rest as a Guid; a
        /// suffix that isn't a valid Guid makes Guid.Parse throw, which the calling
        /// ExecuteDatabaseOperation logs and rethrows. ToList materializes the entities, so
        /// RemoveAllData loops over a fixed list.
        /// </summary>
        private static IEnumerable<GarvoliaDataEntity> Entities() => PluginContext.Operations.GetAllCustomData().Keys
            .Where(k => k.StartsWith(GarvoliaDataEntity.RequestDataKeyPrefix))
            .Select(k => new GarvoliaDataEntity { Id = Guid.Parse(k.Substring(GarvoliaDataEntity.RequestDataKeyPrefix.Length)) })
            .ToList();

        private T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            // The catch sits outside the lock, so the lock is already released when the error is
            // logged; throw; keeps the original stack trace for the caller.
            try
            { 
                // The lock covers the whole operation, so only one storage operation runs at a time.
                lock(_lock)
                { 
                    return func();
                }
            }
            catch (Exception ex)
            {
                _log.DebugError("Database operation failed.", ex);
                throw;
            }
        }

        private void ExecuteDatabaseOperation(Action action)
        {
            // Adapts an Action to the generic overload by returning null, so both forms share the
            // same lock and error logging.
            ExecuteDatabaseOperation<object>(() =>
            {
                action();
                return null;
            });
        }

        public void AddOrUpdateData(GarvoliaData item)
        {
            _log.StartMethod();
            // A null item returns before taking the lock and without the finish log entry.
            if (item == null)
                return;
            
            ExecuteDatabaseOperation(() =>
            {
                {
                    // Setting BytesData writes the body, flags included, to the host's custom data.
                    var newEntity = new GarvoliaDataEntity
                    {
                        Id = item.orderId,
                        Canceled = item?.canceled,
                        Processed = item?.processed,
                        BytesData = item?.AsString()
                    };
                        
                    // An existing record gets all three fields replaced from newEntity, so its
                    // flags and body stay in step with the item passed in.
                    var existingEntity = Find(item.orderId);
                    
                    if (existingEntity != null)
                    {
                        existingEntity.Canceled = newEntity?.Canceled;
                        existingEntity.Processed = newEntity?.Processed;
                        existingEntity.BytesData = newEntity?.BytesData;
                    }

                }
            });

            _log.FinishMethod();
        }

        public void AddDefaultData(Guid orderId)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    // Acts only when no record exists, so calling this for an order that already
                    // has data leaves that data untouched.
                    var existingEntity = Find(orderId);

                    if (existingEntity == null)
                    {
                        // The default record has empty client, code, gift code and payment lists
                        // and both flags false; benefits, request and response keep their
                        // defaults.
                        var item = new GarvoliaData
                        {
                            orderId = orderId,
                            clients = new List<Membership>(),
                            codes = new List<string>(),
                            giftCodes = new List<string>(),
                            payments = new List<PaymentResponse>(), 
                            processed = false,
                            canceled = false
                        };

                        var newEntity = new GarvoliaDataEntity
                        {
                            Id = orderId,
                            Canceled = item.canceled,
                            Processed = item.processed,
                            BytesData = item.AsString()
                        };
                    }
                }
            });
            _log.FinishMethod();
        }

        public void UpdateMembershipData(Guid orderId)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(orderId);
                    if (entity == null)
                        return;

                    var garvoliaData = entity.AsGarvoliaData();
                    // Returns when the client list is empty or its first element is null;
                    // otherwise the first client is marked main, and the main flags of the other
                    // clients are not changed.
                    if (garvoliaData.clients.FirstOrDefault() == null)
                        return;
                   
                    garvoliaData.clients[0].main = true;
                    entity.BytesData = garvoliaData.AsString();

                }
            });
            _log.FinishMethod();
        }

        public void UpdateMembershipDataByPhone(Guid orderId, string phoneNumber)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(orderId);
                    if (entity == null)
                        return;

                    var garvoliaData = entity.AsGarvoliaData();
                    if (garvoliaData.clients.FirstOrDefault() == null)
                        return;
                    
                    // Uses an exact, case-sensitive string match: with clients whose phones are
                    // 111 and 222 and a phone of 222, index is 1 and the second client becomes
                    // main. When no client matches, the record is left unchanged.
                    var index = garvoliaData.clients.FindIndex(x => x.phoneNumber == phoneNumber);
                    if (index == -1)
                        return;

                    garvoliaData.clients[index].main = true;
                    entity.BytesData = garvoliaData.AsString();

                }
            });
            _log.FinishMethod();
        }

        public void RemoveData(Guid orderId)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    // A missing record is a no-op, so removing the same order a second time does
                    // nothing further.
                    var entity = Find(orderId);
                    if (entity == null)
                        return;

                    entity.RemoveBytesData();
                }
            });

            _log.FinishMethod();
        }

        public GarvoliaData GetData(Guid orderId)
        {
            _log.StartMethod();
            return ExecuteDatabaseOperation<GarvoliaData>(() =>
            {
                {
                    // Returns null when the order has no record.
                    return Find(orderId)?.AsGarvoliaData();
                }
            });
        }

        public List<GarvoliaData> GetData(bool? processed = null)
        {
            _log.StartMethod();
            // Every prefixed record is turned into GarvoliaData before filtering, so all of them
            // are read even when few match.
            return ExecuteDatabaseOperation<List<GarvoliaData>>(() =>
            {
                {
                    // With processed null, every row is returned. With a value, rows whose
                    // processed flag is null are never returned.
                    return Entities()
                        .Select(x => x.AsGarvoliaData())
                        .Where(x => !processed.HasValue || (x.processed.HasValue && x.processed.Value == processed.Value))
                        .ToList();
                }
            });
        }

        public void RemoveAllData()
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    // Removes every record with the prefix; the list from Entities is complete
                    // before the loop starts removing.
                    foreach (var entity in Entities())
                        entity.RemoveBytesData();
                }
            });

            _log.FinishMethod();
        }

        public void SetProcessed(Guid id, bool processed)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(id);
                    if (entity != null)
                    {
                        // Only the processed flag in the serialized record changes;
                        // entity.Processed is not assigned here, unlike SetCanceled, which sets
                        // both. GetData(bool?) filters on this serialized flag.
                        var garvoliaData = entity.AsGarvoliaData();
                        garvoliaData.processed = processed;
                        entity.BytesData = garvoliaData.AsString();
                    }
                }
            });

            _log.FinishMethod();
        }

        public void AddRedeem(Guid id, List<string> codes, List<string> giftCodes)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(id);
                    if (entity != null)
                    {
                        var garvoliaData = entity.AsGarvoliaData();
                        // Replaces both lists with the caller's lists rather than appending to
                        // them.
                        garvoliaData.codes = codes;
                        garvoliaData.giftCodes = giftCodes;
                        entity.BytesData = garvoliaData.AsString();
                    }
                }
            });

            _log.FinishMethod();
        }   

        public void SetBenefits(Guid id, GetBenefitsResponse response, bool clearCodes = false)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(id);
                    if (entity != null)
                    {
                        var garvoliaData = entity.AsGarvoliaData();
                        garvoliaData.benefits = response;

                        // Codes are cleared only when the caller asks for it and UseOfficeDiscount
                        // is on; Clear empties the lists in place before the record is serialized
                        // again.
                        if (clearCodes && _settings.UseOfficeDiscount)
                        {
                            garvoliaData.codes.Clear();
                            garvoliaData.giftCodes.Clear();
                        }
                        entity.BytesData = garvoliaData.AsString();
                    }
                }
            });

            _log.FinishMethod();
        }   

        public void AddPayment(Guid id, List<PaymentResponse> response)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(id);
                    if (entity == null) 
                        return;

                    var garvoliaData = entity.AsGarvoliaData();
                    // A record without a payments list gets a new one, then the response items are
                    // added after any stored payments, so two stored plus one new gives three.
                    garvoliaData.payments ??= new List<PaymentResponse>();
                    garvoliaData.payments.AddRange(response);
                    entity.BytesData = garvoliaData.AsString();

                }
            });

            _log.FinishMethod();
        }

        public void SetPayment(Guid id, List<PaymentResponse> response)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(id);
                    if (entity == null)
                        return;

                    var garvoliaData = entity.AsGarvoliaData();
                    // Unlike AddPayment, this replaces the whole payments list with the response.
                    garvoliaData.payments = response;
                    entity.BytesData = garvoliaData.AsString();
                }
            });

            _log.FinishMethod();
        }

        public void SetResponse(Guid id, SubmitPurchaseResponse response)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(id);
                    if (entity == null)
                        return;

                    var garvoliaData = entity.AsGarvoliaData();
                    // Stores the purchase response in the record, replacing any earlier one.
                    garvoliaData.response = response;
                    entity.BytesData = garvoliaData.AsString();

                }
            });

            _log.FinishMethod();
        }

        public void SetCanceled(Guid id, bool canceled)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(id);
                    if (entity == null)
                        return;

                    // Sets the flag on both the entity and the serialized record, so
                    // entity.Canceled and the body agree after the write.
                    var garvoliaData = entity.AsGarvoliaData();
                    // The flag is kept in the serialized copy.
                    entity.Canceled = canceled;
                    garvoliaData.canceled = canceled;                    
                    entity.BytesData = garvoliaData.AsString();

                }
            });

            _log.FinishMethod();
        }

        public void SetRequest(Guid id, SubmitPurchaseRequest request)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                {
                    var entity = Find(id);
                    if (entity == null)
                        return;

                    var garvoliaData = entity.AsGarvoliaData();
                    // Stores the purchase request in the record, replacing any earlier one.
                    garvoliaData.request = request;
                    entity.BytesData = garvoliaData.AsString();

                }
            });

            _log.FinishMethod();
        }
    }
}
