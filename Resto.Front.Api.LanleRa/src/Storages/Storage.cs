/*
 * Keeps per-order state in a database table through Entity Framework: each row is keyed by the
 * order Guid and holds Canceled and Processed columns plus the whole model serialized into
 * BytesData. Every public method opens its own PluginDbContext inside ExecuteDatabaseOperation.
 * Updates load the row, turn it into a model with AsGarvoliaData, change one part, write it back
 * with AsString and call SaveChanges. When no row exists for the order, updates return without
 * saving. Only the generic ExecuteDatabaseOperation overload, used by the two GetData reads, takes
 * the shared static lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Validation;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.LanleRa.DAL;
using Resto.Front.Api.LanleRa.DAL.Entities;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Properties;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.LanleRa.Storages
{
    public static class Storage
    {
        /// <summary>
        /// The logger is read from PluginContext once, when the class is first used, and reused by
        /// every method.
        /// </summary>
        private static ILog _log = PluginContext.Log;
        /// <summary>
        /// Shared by every call of the generic ExecuteDatabaseOperation overload, so those calls
        /// run one at a time across threads.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Runs func under _lock and returns its result. Validation failures are logged as one
        /// joined message and rethrown as a new exception that carries the same message and errors.
        /// Any other exception is logged and rethrown unchanged with throw.
        /// </summary>
        private static T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            _log.StartMethod("func.Method.Name is", func.Method.Name);
            try
            {
                lock (_lock)
                {
                    return func();
                }
            }
            catch (DbEntityValidationException ex)
            {
                // Flattens the errors of every invalid entity into one sequence. For example, two
                // entities with the errors "A" and "B" give the message "A,B".
                IEnumerable<string> all =
                    ex.EntityValidationErrors.SelectMany(x => x.ValidationErrors).Select(x => x.ErrorMessage);
                var fullErrorMessage = string.Join(",", all);
                PluginContext.Log.DebugError(fullErrorMessage, ex);
                throw new DbEntityValidationException(ex.Message, ex.EntityValidationErrors);
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError("Database operation failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs action without taking _lock. A failure is logged and rethrown, so FinishMethod is
        /// logged only when the action succeeds.
        /// </summary>
        private static void ExecuteDatabaseOperation(Action action)
        {
            _log.StartMethod();
            try
            {
                action();
            }
            catch (Exception ex)
            {
                PluginContext.Log.ErrorFormat("Database operation failed.", ex);
                throw;
            }

            _log.FinishMethod();
        }

        /// <summary>
        /// Inserts or updates the row for item.orderId. A null item returns before any database
        /// work. The flags are copied to their own columns, so they can be filtered on without
        /// deserializing, while BytesData keeps the full model.
        /// </summary>
        public static void AddOrUpdateData(GarvoliaData item)
        {
            _log.StartMethod();
            if (item == null)
            {
                return;
            }

            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var entity = new GarvoliaDataEntity
                    {
                        Id = item.orderId,
                        Canceled = item?.canceled,
                        Processed = item?.processed,
                        BytesData = item?.AsString()
                    };

                    // An existing row keeps its Id and has its other three columns overwritten
                    // with the new values.
                    var existing = db.GarvoliaData.FirstOrDefault(x => x.Id == item.orderId);
                    if (existing != null)
                    {
                        existing.Canceled = entity?.Canceled;
                        existing.Processed = entity?.Processed;
                        existing.BytesData = entity?.BytesData;
                    }
                    else
                    {
                        db.GarvoliaData.Add(entity);
                    }

                    // One SaveChanges call commits either the insert or the update.
                    db.SaveChanges();
                }
            });

            _log.FinishMethod();
        }

        /// <summary>
        /// Sets main on the first stored client only. Flags on the other clients are left as they
        /// are. A missing row or an empty client list returns without saving.
        /// </summary>
        public static void UpdateMembershipData(Guid OrderId)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(e => e.Id == OrderId);
                    if (data == null)
                    {
                        return;
                    }

                    var garvoliaData = data.AsGarvoliaData();
                    var m = garvoliaData.clients.FirstOrDefault();
                    if (m == null)
                    {
                        return;
                    }

                    // The FirstOrDefault check above makes sure index 0 exists here.
                    garvoliaData.clients[0].main = true;
                    data.BytesData = garvoliaData.AsString();
                    db.SaveChanges();
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Same as UpdateMembershipData, but it marks the first client whose phoneNumber equals
        /// phoneNumber exactly, using C# string equality. Flags on the other clients are not
        /// cleared.
        /// </summary>
        public static void UpdateMembershipDataByPhone(Guid OrderId, string phoneNumber)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(e => e.Id == OrderId);
                    if (data == null)
                    {
                        return;
                    }

                    var garvoliaData = data.AsGarvoliaData();
                    var m = garvoliaData.clients.FirstOrDefault();
                    if (m == null)
                    {
                        return;
                    }

                    // FindIndex gives -1 when no client matches, and then nothing is saved.
                    var index = garvoliaData.clients.FindIndex(x => x.phoneNumber == phoneNumber);
                    if (index == -1)
                    {
                        return;
                    }

                    garvoliaData.clients[index].main = true;
                    data.BytesData = garvoliaData.AsString();
                    db.SaveChanges();
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Deletes the order's row if it exists. A missing row is not an error.
        /// </summary>
        public static void RemoveData(Guid OrderId)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(e => e.Id == OrderId);
                    if (data == null)
                    {
                        return;
                    }

                    db.GarvoliaData.Remove(data);
                    db.SaveChanges();
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Returns the deserialized model, or null when no row matches. The returned object is not
        /// tracked, so changes to it are not saved by themselves.
        /// </summary>
        internal static GarvoliaData GetData(Guid OrderId)
        {
            _log.StartMethod();
            return ExecuteDatabaseOperation(() =>
            {
                PluginContext.Log.StartMethod();
                using (var db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(a => a.Id == OrderId);
                    if (data != null)
                    {
                        return data.AsGarvoliaData();
                    }

                    _log.FinishMethod();
                    return null;
                }
            });
        }

        /// <summary>
        /// A null processed returns every row. A value returns only rows whose Processed column is
        /// set and equal to it. For example, with processed=false and rows whose Processed is null,
        /// false and true, only the false row is returned. Every empty case gives a new empty list,
        /// never null.
        /// </summary>
        internal static List<GarvoliaData> GetData(bool? processed = null)
        {
            _log.StartMethod();
            return ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    if (db.GarvoliaData == null)
                    {
                        return new List<GarvoliaData>();
                    }

                    if (db.GarvoliaData.Count() == 0)
                    {
                        return new List<GarvoliaData>();
                    }

                    // The predicate is translated into SQL, so the filter runs in the database and
                    // not in memory.
                    var data = db.GarvoliaData.Where(a => !processed.HasValue || (a.Processed.HasValue && a.Processed == processed));

                    if (data == null)
                    {
                        return new List<GarvoliaData>();
                    }

                    // Count issues a separate query before the rows are read below.
                    if (data.Count() == 0)
                    {
                        return new List<GarvoliaData>();
                    }

                    // The rows are read first, since LINQ to Entities cannot run AsGarvoliaData. Each
                    // row is deserialized into a separate model. Changes to these objects are not
                    // saved unless they are passed back to a Store method.
                    return data.AsEnumerable().Select(d => d.AsGarvoliaData()).ToList();
                }
            });
        }

        /// <summary>
        /// Deletes every row, then clears the entities kept by CustomEntitiesManager. That call
        /// comes after SaveChanges, so it is skipped when saving throws.
        /// </summary>
        internal static void RemoveAllData()
        {
            _log.StartMethod();
            using (new PluginDbContext())
            {
                ExecuteDatabaseOperation(() =>
                {
                    using (PluginDbContext db = new PluginDbContext())
                    {
                        // RemoveRange over the set loads all rows into the context before marking
                        // them deleted.
                        db.GarvoliaData.RemoveRange(db.GarvoliaData);
                        db.SaveChanges();
                        CustomEntitiesManager.ClearGarvoliaEntities();
                    }
                });
                _log.FinishMethod();
            }
        }

        /// <summary>
        /// Changes only the Processed column. BytesData is not rewritten here, unlike in
        /// SetCanceled, which updates both places.
        /// </summary>
        internal static void SetProcessed(Guid id, bool processed)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(a => a.Id == id);
                    if (data != null)
                    {
                        data.Processed = processed;
                        db.SaveChanges();
                    }
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Replaces the stored codes and giftCodes lists as a whole instead of appending to them. A
        /// missing row is ignored.
        /// </summary>
        internal static void AddRedeem(Guid id, List<string> codes, List<string> giftCodes)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(a => a.Id == id);
                    if (data != null)
                    {
                        var model = data.AsGarvoliaData();
                        model.codes = codes;
                        model.giftCodes = giftCodes;
                        data.BytesData = model.AsString();
                        db.SaveChanges();
                    }
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Stores the benefits response in the model. The code lists are emptied only when
        /// clearCodes is true and the UseOfficeDiscount setting is also on.
        /// </summary>
        internal static void SetBenefits(Guid id, GetBenefitsResponse response, bool clearCodes = false)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                PluginContext.Log.StartMethod("SetBenefits for order: " + id);
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(a => a.Id == id);
                    if (data != null)
                    {
                        var model = data.AsGarvoliaData();
                        model.benefits = response;
                        if (clearCodes && Settings.Default.UseOfficeDiscount)
                        {
                            // Clear works on the lists deserialized from BytesData, so the emptied
                            // lists are what gets serialized back below.
                            model.codes.Clear();
                            model.giftCodes.Clear();
                        }
                        data.BytesData = model.AsString();
                        db.SaveChanges();
                    }
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Appends payments to those already stored, so repeated calls add up. For example, two
        /// stored payments plus a response of one give three.
        /// </summary>
        internal static void AddPayment(Guid id, List<PaymentResponse> response)
        {
            _log.FinishMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(a => a.Id == id);
                    if (data == null)
                    {
                        return;
                    }

                    var model = data.AsGarvoliaData();
                    // Older data may have no payments list, so one is created before AddRange.
                    if (model.payments == null)
                    {
                        model.payments = new List<PaymentResponse>();
                    }

                    model.payments.AddRange(response);
                    data.BytesData = model.AsString();
                    db.SaveChanges();
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Replaces the stored payments with response, unlike AddPayment, which appends to them.
        /// </summary>
        internal static void SetPayment(Guid id, List<PaymentResponse> response)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(a => a.Id == id);
                    if (data == null)
                    {
                        return;
                    }

                    var model = data.AsGarvoliaData();
                    model.payments = response;
                    data.BytesData = model.AsString();
                    db.SaveChanges();
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Puts response on the model and serializes the model back into BytesData. A missing row
        /// is ignored.
        /// </summary>
        internal static void SetResponse(Guid id, SumbitPurchaseResponse response)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(a => a.Id == id);
                    if (data == null)
                    {
                        return;
                    }

                    var model = data.AsGarvoliaData();
                    model.response = response;
                    data.BytesData = model.AsString();
                    db.SaveChanges();
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Writes the flag both to the Canceled column and into the serialized model, so a later
        /// GetData and a filter on the column see the same value.
        /// </summary>
        internal static void SetCanceled(Guid id, bool canceled)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(a => a.Id == id);
                    if (data == null)
                    {
                        return;
                    }

                    var model = data.AsGarvoliaData();
                    data.Canceled = canceled;
                    model.canceled = canceled;
                    data.BytesData = model.AsString();
                    db.SaveChanges();
                }
            });
            _log.FinishMethod();
        }

        /// <summary>
        /// Puts request on the model and serializes the model back into BytesData. A missing row is
        /// ignored.
        /// </summary>
        internal static void SetRequest(Guid id, SubmitPurchaseRequest request)
        {
            _log.StartMethod();
            ExecuteDatabaseOperation(() =>
            {
                using (PluginDbContext db = new PluginDbContext())
                {
                    var data = db.GarvoliaData.FirstOrDefault(a => a.Id == id);
                    if (data == null)
                    {
                        return;
                    }

                    var model = data.AsGarvoliaData();
                    model.request = request;
                    data.BytesData = model.AsString();
                    db.SaveChanges();
                }
            });
            _log.FinishMethod();
        }
    }
}
