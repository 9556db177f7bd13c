/*
 * Hooks the cash register's cheque pipeline so that, before a sale cheque for an order prints, a
 * purchase record saved earlier for that order is looked up and its ticket is confirmed through
 * CloudApi. After the cheque, it adds either a loyalty summary or a sign-up invitation. The shared
 * state is the per-order record read and flagged through Storage. It supplies the ticket and bonus
 * figures, and its processed flag records whether confirmation succeeded. All other register hooks
 * are empty, and any exception in the active hook is logged and swallowed, so the cheque still
 * prints, just without extra blocks.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Devices.CashRegisterStateProcessor;
using Resto.Front.Api.Devices.ChequeTaskProcessor;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using Resto.Front.Api.Attributes.JetBrains;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.GarvaVex
{
    /// <summary>
    /// Cheque hook that confirms the stored loyalty purchase before a sale receipt prints and adds
    /// a loyalty block or a join invitation after the cheque.
    /// </summary>
    public class ChequeTaskProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        // Данный метод необходим, чтобы объект жил всегда.
        // Не лучшее решение.
        // Исключает крэш, возникающий раз в несколько запусков.
        // См. подробнее: http://stackoverflow.com/a/8635548
        public override object InitializeLifetimeService() { return null; }

        /// <summary>
        /// Empty hook: the posted cheque result is not inspected, so only the Before hook below
        /// adds anything to printing.
        /// </summary>
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Returns null, which adds nothing, or a result whose AfterCheque list holds a single
        /// document. A stored record leads to confirmation: on success the order is flagged
        /// processed and, if a client is attached, a loyalty block is built; on an error code it is
        /// flagged unprocessed and nothing prints. With no record, an invitation block is printed
        /// instead.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            try
            {
                PluginContext.Log.Info("BeforeDoCheckAction " + chequeTask.OrderId);
                PluginContext.Log.Info("OrderNumber: " + chequeTask.OrderNumber);

                // Если заказ есть и чек не на возврат
                if (chequeTask.OrderId != null && !chequeTask.IsRefund)
                {
                    // Получаем его идентификатор
                    Guid orderId = chequeTask.OrderId.Value;
                    // A null record means no purchase was saved for this order, which routes to
                    // the invitation branch rather than to confirmation.
                    CloudData cloudData = Storage.GetData(orderId);

                    // Если данные для выполнения чека есть
                    if (cloudData != null)
                    {
                        // Подтверждение
                        int? errorCode = CloudApi.ConfirmTicket(cloudData.purchase.ticket, orderId.ToString()).errorCode;

                        // Если запрос пройде усшешно
                        if (errorCode == null)
                        {
                            // Stays null when the record has no client, so the method then returns
                            // null even though the ticket was confirmed and flagged.
                            XElement cloudDoc = null;

                            if (cloudData.client != null)
                            {
                                // The on-screen message shows the balance available for spending,
                                // while the printed block below shows the total balance instead.
                                PluginContext.Operations.AddNotificationMessage("Карта лояльности / Будет начислено " + cloudData.purchase.calculationResult.bonuses.collected + ", списано: " + cloudData.purchase.calculationResult.bonuses.applied + " (Доступно для списания " + cloudData.purchase.clientBonuses.available + ")", "GarvaVex", Properties.Settings.Default.notification_timeout);

                                cloudDoc = new XElement("doc");
                                cloudDoc.Add(new XElement("center", "Карта лояльности"));
                                // Each pair element carries a left label and a right value
                                // attribute; the values are the bonuses collected and applied from
                                // the stored calculation result.
                                cloudDoc.Add(new XElement("pair", new XAttribute("left", "Начислено"), new XAttribute("right", cloudData.purchase.calculationResult.bonuses.collected)));
                                cloudDoc.Add(new XElement("pair", new XAttribute("left", "Списано"), new XAttribute("right", cloudData.purchase.calculationResult.bonuses.applied)));
                                cloudDoc.Add(new XElement("pair", new XAttribute("left", "Всего на счету"), new XAttribute("right", cloudData.purchase.clientBonuses.total)));
                            }

                            // Written before anything is returned and whether or not a client
                            // exists, so a confirmed ticket is flagged processed in both
                            // sub-cases.
                            Storage.SetProcessed(orderId, true);

                            if (cloudDoc != null)
                            {
                                // Serializing for the log has its own try, so a failure there only
                                // writes an error line and the loyalty block is still returned.
                                try
                                {
                                    PluginContext.Log.Info("Printing doc " + JsonConvert.SerializeObject(cloudDoc));
                                }
                                catch (Exception ex)
                                {
                                    PluginContext.Log.Error(ex.ToString());
                                }

                                return new BeforeDoCheckActionResult
                                {
                                    AfterCheque = new List<Document>() { cloudDoc },
                                };
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            // Any non-null error code takes this path; the message tells the
                            // cashier that bonuses will be credited later, and the order is
                            // flagged false.
                            PluginContext.Operations.AddNotificationMessage("Отсутствует соединение с интернетом. Бонусы будут начислены позднее", "GarvaVex", Properties.Settings.Default.notification_timeout);

                            // Помечаем заказ как не отправленный
                            Storage.SetProcessed(orderId, false);

                            // Ничего выводить на печать не надо
                            return null;
                        }
                    }
                    else
                    {
                        PluginContext.Log.Info("Data is null");

                        // Invitation branch: the cheque ends with promotional lines and a QR code
                        // that points to the loyalty card sign-up page.
                        XElement cloudDoc = new XElement("doc");
                        cloudDoc.Add(new XElement("center", "Получите кэшбек 5% на этот чек"));
                        cloudDoc.Add(new XElement("center", "Установив карту лояльности"));
                        cloudDoc.Add(new XElement("left", "1. Перейдя по ссылке loyalty.example/card"));
                        cloudDoc.Add(new XElement("left", "1. Или наведя камеру телефона на QR-код"));
                        cloudDoc.Add(new XElement("qrcode", "https://loyalty.example/card"));

                        return new BeforeDoCheckActionResult
                        {
                            AfterCheque = new List<Document>() { cloudDoc },
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // If Storage or CloudApi throws, no processed flag is written at all, unlike the
                // error-code branch, which stores false.
                PluginContext.Log.Error(ex.ToString());
            }

            // This is also reached when the task has no OrderId or is a refund, and after any caught
            // exception. A null result adds nothing to the cheque.
            return null;
        }

        /// <summary>
        /// Empty: X reports, Z reports and session opening run with no loyalty checks or extra
        /// printing.
        /// </summary>
        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Empty: correction tasks are not confirmed and receive no loyalty block.
        /// </summary>
        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// sumToPayOut is passed by reference but left untouched, so the requested payout amount is
        /// kept.
        /// </summary>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Empty: opening a session involves no loyalty work; only the sale-cheque hook above uses
        /// Storage or CloudApi.
        /// </summary>
        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }
    }
}
