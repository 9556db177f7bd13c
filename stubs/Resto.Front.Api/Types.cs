// Stand-in of the host program's plug-in API: a plain in-memory replacement of the host, not the host itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface ICredentials { }
    public interface IReceiptPrinter { }
    public interface IPaymentDataContext { void SetInfoForReports(string info, string source); }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }

    public interface IExternalPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute { }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Changed, Removed, Updated = Changed }
    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType) { Entity = entity; EventType = eventType; }
        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }
    public interface IOrderType { Guid Id { get; } string Name { get; } }
    public interface ITable { Guid Id { get; } int Number { get; } IRestaurantSection RestaurantSection { get; } }
    public interface IGuest { Guid Id { get; } string Name { get; } }
    /// <summary>
    /// This and the other interfaces here carry only some of the library's members, so plug-in code
    /// that uses any other member does not compile against this stub.
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        IOrderType OrderType { get; }
        string OriginName { get; }
        IUser Waiter { get; }
        IUser Cashier { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IGuest> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<int> FiscalChequeNumbers { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        object BraratroCard51Info { get; }
    }
    public interface IDeliveryOrder : IOrder { string Phone { get; } string ExternalNumber { get; } }
    public interface IOrderItem { Guid Id { get; } bool Deleted { get; } decimal ResultSum { get; } }
    public interface IOrderRootItem : IOrderItem { }
    public interface IOrderCookingItem : IOrderRootItem { decimal Amount { get; } }
    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }
    public interface IOrderModifierItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal PayableAmount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal? TaxPercent { get; }
    }
    public interface IOrderServiceItem : IOrderRootItem { IProduct Service { get; } string ServiceCustomName { get; } decimal Price { get; } decimal Amount { get; } decimal? TaxPercent { get; } }
    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }
    public interface IOrderCompoundItem : IOrderCookingItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }
    public interface IDiscountType { Guid Id { get; } string Name { get; } }
    public interface IDiscountItem { Guid Id { get; } IDiscountType DiscountType { get; } }
    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, Credit, External, Discount }
    public interface IPaymentType { Guid Id { get; } string Name { get; } PaymentTypeKind Kind { get; } }
    public interface IPaymentItem { Guid Id { get; } decimal Sum { get; } IPaymentType Type { get; } bool IsPrepay { get; } }
    public interface IPaymentItemAdditionalData { }
    public class CardPaymentItemAdditionalData : IPaymentItemAdditionalData { public string CardNumber { get; set; } }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { Guid Id { get; } string Name { get; } }
    public interface ITerminal { Guid Id { get; } string Name { get; } }
    public interface IRestaurant { Guid Id { get; } string Name { get; } Guid? CrmId { get; } }
    public interface ITerminalSettings { bool IsMainTerminal { get; } CultureInfo Culture { get; } CultureInfo UICulture { get; } }
    public interface ITerminalsGroup { Guid Id { get; } string Name { get; } }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection { Guid Id { get; } string Name { get; } }
    public interface IMenuSection { Guid Id { get; } string Name { get; } Resto.Front.Api.Data.Organization.ITerminalsGroup TerminalsGroup { get; } }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { Guid Id { get; } string Name { get; } }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }
    public interface IOrderEditScreen : IScreen { IOrder Order { get; } }
    public interface IOrderPayScreen : IScreen { IOrder Order { get; } }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Goods, Modifier, Service, Product }
    public interface IProductCategory { Guid Id { get; } string Name { get; } }
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string FullName { get; }
        string Number { get; }
        decimal Price { get; }
        bool IsActive { get; }
        ProductType Type { get; }
        IProductCategory Category { get; }
        string Description { get; }
        string DescriptionForeign { get; }
        string FastCode { get; }
        string MeasuringUnitName { get; }
        decimal? TaxPercent { get; }
        bool CanSetOpenPrice { get; }
        TimeSpan? ExpirationTime { get; }
        decimal FoodValueCaloricity { get; }
        decimal FoodValueCarbohydrate { get; }
        decimal FoodValueFat { get; }
        decimal FoodValueProtein { get; }
        bool HasMenuImage { get; }
        byte[] GetProductMenuImage();
        IProductScale Scale { get; }
    }
    public interface IProductSize { string Name { get; } }
    public interface IProductScale { string Name { get; } IProductSize DefaultSize { get; } }
    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        IReadOnlyList<IProductGroup> TryGetChildGroups();
        IReadOnlyList<IProduct> TryGetChildProducts();
        IReadOnlyList<IProductGroup> GetChildGroups(IOperationService operationService);
        IReadOnlyList<IProduct> GetChildProducts(IOperationService operationService);
    }
    public interface ISimpleModifier { IProduct Product { get; } int MinimumAmount { get; } int MaximumAmount { get; } }
    public interface IChildModifier { IProduct Product { get; } int MinimumAmount { get; } int MaximumAmount { get; } }
    public interface IGroupModifier { IProductGroup ProductGroup { get; } IReadOnlyList<IChildModifier> Items { get; } int MinimumAmount { get; } int MaximumAmount { get; } }
    public class HierarchicalMenu
    {
        public IReadOnlyList<IProduct> Products { get; set; }
        public IReadOnlyList<IProductGroup> ProductGroups { get; set; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient { Guid Id { get; } string Name { get; } string CardNumber { get; } }
    public interface IDiscountCard { Guid Id { get; } string CardNumber { get; } }
    public class PhoneDto { public string PhoneValue { get; set; } public bool IsMain { get; set; } }
}

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType { Equals, StartsWith, Contains }
    [Flags] public enum ClientFields { Name = 1, Phone = 2, CardNumber = 4 }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class ChequeExtensions { public XElement BeforeFooter { get; set; } public XElement AfterFooter { get; set; } }
    public class BillCheque : ChequeExtensions { }
    public class ShortenedChequeExtensions { public XElement AfterCheque { get; set; } }
    public class CashCheque : ShortenedChequeExtensions { }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult { }
    public class StringInputDialogResult : IInputDialogResult { public string Result { get; set; } }
    public class NumberInputDialogResult : IInputDialogResult { public double Number { get; set; } }
    public class BarcodeInputDialogResult : IInputDialogResult { public string Barcode { get; set; } }
    public class CardInputDialogResult : IInputDialogResult { public string Track2 { get; set; } }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder { Guid Id { get; } int Number { get; } }
}

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
        public static implicit operator Document(XElement markup) => new Document { Markup = markup };
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo { Guid Id { get; } string Name { get; } }
    public class CashRegisterChequeExtensions { }
    public class BeforeDoCheckActionResult { public List<Document> AfterCheque { get; set; } }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask { public Guid? OrderId { get; set; } public int? OrderNumber { get; set; } public bool IsRefund { get; set; } }
    public class Ffd11CorrectionTask { }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult { }
}

namespace Resto.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
        void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.UI
{
    public enum InputDialogTypes { String, Number, Card, Barcode }
    public enum NumericInputMode { Number, NumericString }
    public enum ButtonWidth { Default, Wide }
    public class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
        public string TabTitleBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnableBarcode { get; set; }
    }
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message, string buttonText = null);
        void ShowErrorPopup(string message);
        bool ShowOkCancelPopup(string title, string message, string okText, string cancelText);
        bool ShowYesNoPopup(string title, string message);
        int ShowChooserPopup(string title, IList<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = ButtonWidth.Default);
        T ShowChooserPopup<T>(string title, IEnumerable<T> items, Func<T, string> textSelector, T selectedItem) where T : class;
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type, int initialValue = 0);
        IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
        string ShowKeyboard(string title, string initialText = "", bool multiline = false, int maxLength = int.MaxValue, bool capitalize = false, bool password = false, string hint = null, string buttonText = null);
        void ChangeProgressBarMessage(string message);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception { public PaymentActionFailedException(string message) : base(message) { } }
    public class PaymentActionCancelledException : Exception { public PaymentActionCancelledException(string message = "cancelled") : base(message) { } }
    public class PaymentSystemRegistrationException : Exception { public PaymentSystemRegistrationException(string message) : base(message) { } }
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }
    public class EntityUsingException : Exception { public EntityUsingException(string message) : base(message) { } }
    public class EntityAlreadyInUseException : EntityUsingException { public EntityAlreadyInUseException(string message) : base(message) { } }
    public class AuthenticationException : Exception { public AuthenticationException(string message) : base(message) { } }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Editors.Stubs;
    public interface IEditSession
    {
        INewPaymentItemStub AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, string a = null, string b = null);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface INewPaymentItemStub : IPaymentItem { }
}

namespace Resto.Front.Api.Extensions { public static class Placeholder { } }
namespace Resto.Front.Api.Data.Olap { public static class Placeholder { } }
namespace Resto.Front.Api.Data.DataTransferObjects { public static class Placeholder { } }
namespace Resto.Front.Api.Data.Orders.Fields { public static class Placeholder { } }
namespace Resto.Front.Api.Devices.CashRegisterStateProcessor { public static class Placeholder { } }
namespace Resto.Front.Api.Devices.ChequeTaskProcessor { public static class Placeholder { } }
namespace Resto.Front.Api.UI.Assortment { public static class Placeholder { } }
namespace Resto.Front.Api.UI.Templated { public static class Placeholder { } }
