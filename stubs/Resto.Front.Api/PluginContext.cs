// Stand-in of the host program's plug-in API: a plain in-memory replacement of the host, not the host itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.StandIn;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
    }

    public interface ILog
    {
        void Debug(object message);
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface INotificationService
    {
        Notification<IScreen> ScreenChanged { get; }
        Notification<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        Notification<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        Notification<EntityChangedEventArgs<IDiscountCard>> DiscountCardChanged { get; }
        Notification<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
        Notification<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
        Notification<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        Notification<(IOrder order, IOperationService operationService, IViewManager viewManager)> OrderStorned { get; }
        Notification<(IOrder order, IEnumerable<Guid> newOrderIds)> OrderSplittedByCashRegisters { get; }
        Notification<(IOrder order, IOperationService operationService, IViewManager viewManager)> ServiceChequePrinted { get; }
        Notification<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }
        Handlers<Guid, ShortenedChequeExtensions> CashChequePrinting { get; }
        Handlers<Guid, ChequeExtensions> BillChequePrinting { get; }
        Handlers<(CardInputDialogResult result, IOrder order, IOperationService operationService, IViewManager viewManager), bool> OrderEditCardSlided { get; }
        IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler);
        IDisposable SubscribeOnNavigatingToPaymentScreen(Action<IOrder, IPointOfSale, IOperationService, IViewManager> handler);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
        IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter> callback);
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry = null);
        (Guid buttonId, IDisposable subscription) AddButtonToDeliveryOrderEditScreen(string caption, bool isChecked, bool isEnabled, Action<(IDeliveryOrder order, IOperationService operationService, IViewManager viewManager, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback, string iconGeometry = null);
        (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder order, IOperationService operationService, IViewManager viewManager, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback, string iconGeometry = null);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor);
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor processor, bool canProcessPaymentReturnWithoutOrder);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<(byte[] request, string language, int apiVersion, Guid deviceId), byte[]> handler);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest request, string language, int apiVersion, Guid deviceId), TResponse> handler);
        TResponse CallExternalOperation<TRequest, TResponse>(ITerminal terminal, string serviceName, string operationName, TRequest request);

        void AddNotificationMessage(string message, string source, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string source, TimeSpan? timeout = null);
        void AddErrorMessage(string message, string source, TimeSpan? timeout = null);

        ICredentials AuthenticateByPin(string pin);
        ICredentials GetCredentials();
        ICredentials GetDefaultCredentials();
        IUser GetUser(ICredentials credentials);
        IReadOnlyList<IUser> GetUsers(bool includeDeleted);

        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IDeliveryOrder GetDeliveryOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = true);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);

        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor processor);
        IReadOnlyList<IDiscountType> GetDiscountTypes();

        IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, IPaymentItemAdditionalData additionalData2, IPaymentType paymentType, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void AddDiscount(IDiscountType discountType, IOrder order, ICredentials credentials);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);
        void ChangeSelectiveDiscount(List<(Guid itemId, decimal sum)> itemsWithSum, IOrder order, IDiscountType discountType, ICredentials credentials);
        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);
        void SetOrderHasFixedBraratroCardDiscounts(bool value, IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);

        IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime? dateCreated, ICredentials credentials);
        IClient GetClientById(Guid clientId);
        IClient TryGetClientByPhone(string phone, ICredentials credentials);
        IReadOnlyList<IClient> SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields);
        void AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);

        string TryGetCustomData(string key);
        void AddOrUpdateCustomData(string key, string value);
        bool TryRemoveCustomData(string key);
        IReadOnlyDictionary<string, string> GetAllCustomData();

        HierarchicalMenu GetHierarchicalMenu();
        IReadOnlyList<ISimpleModifier> GetSimpleModifiersByProduct(IProduct product);
        IReadOnlyList<IGroupModifier> GetGroupModifiersByProduct(IProduct product);
        IReadOnlyList<IProduct> TryGetChildProductsByProductGroup(IProductGroup productGroup);
        IReadOnlyList<IMenuSection> GetIncludedInMenuSectionsByProduct(IProduct product);

        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
        ITerminal GetTerminalById(Guid terminalId);
        IReadOnlyList<ITerminal> GetTerminals();
        ITerminalSettings GetHostTerminalSettings();
        ITerminalsGroup GetHostTerminalsGroup();

        IReceiptPrinter TryGetBillPrinter();
        IReceiptPrinter TryGetReceiptChequePrinter();
        bool Print(IReceiptPrinter printer, Document document);
    }
}
