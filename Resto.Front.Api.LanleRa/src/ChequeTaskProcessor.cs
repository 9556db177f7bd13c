/*
 * Hooks into cash-register operations through IChequeTaskProcessor, with a Before and an After
 * method for cheques, pay-ins, pay-outs, X reports and Z reports. The class has no fields, so each
 * call stands alone; its one shared dependency is PluginContext.Log, which BeforeDoCheckAction
 * writes to after editing a bill task.
 */
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Illusion;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.LanleRa {
    /// <summary>
    /// Cheque hook that stamps fixed text after bills and logs each cheque task before printing;
    /// the other hooks do nothing.
    /// </summary>
    class ChequeTaskProcessor : IChequeTaskProcessor {
        #region Открытые методы
        public bool IsPrimary => true;

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager) { }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) {}

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) { }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager) { }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager) { }

        /// <summary>
        /// The task object is edited in place rather than replaced, so anything holding the same
        /// ChequeTask reference sees the new text.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager) {
            // Only bill tasks get the text; other cheque tasks, such as sales or refunds, pass
            // through unchanged.
            if (chequeTask is BillTask billTask && string.IsNullOrEmpty(billTask.TextAfterCheque)) {
                // Text already set on the bill is kept; only a null or empty TextAfterCheque gets
                // this fixed literal.
                billTask.TextAfterCheque = "Иван Иванов хороший тестировщик";
            }
            // Writes the task, the device and the extensions as JSON in one log entry.
            // ReferenceLoopHandling.Ignore skips properties that point back to an object already
            // being written, instead of throwing on the loop. Logging comes after the edit, so a
            // filled bill shows the new text.
            PluginContext.Log.Info($"BeforeDoCheckAction\r\n{Newtonsoft.Json.JsonConvert.SerializeObject(chequeTask, new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore, })}\r\n{Newtonsoft.Json.JsonConvert.SerializeObject(device, new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore, })}\r\n{Newtonsoft.Json.JsonConvert.SerializeObject(chequeExtensions, new Newtonsoft.Json.JsonSerializerSettings() { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore, })}");


            // No result object is built; the hook's only effects are the edit above and the log
            // entry.
            return null;
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager) { }

        /// <summary>
        /// sumToPayOut is passed by ref but left untouched, so the caller's sum stays as it was.
        /// </summary>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager) { }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager) { }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager) { }
        #endregion

    }
}
