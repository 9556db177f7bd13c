// Stand-in of the host program's plug-in API: the host's data (orders, menu, payments, people) as plain classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;

namespace Resto.Front.Api.StandIn
{
    /// <summary>Anything the host knows by id and name: users, terminals, tables, guests, sections...</summary>
    public class Entity : IUser, ITerminal, IPointOfSale, IRestaurant, ITerminalsGroup, IOrderType, IProductCategory, ICashRegisterInfo,
        IGuest, ITable, IRestaurantSection, IMenuSection, ITerminalSettings, IReceiptPrinter, IPaymentDataContext, ICredentials,
        IProductScale, IProductSize, INavigatingToPaymentScreenOperationContext
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public int Number { get; set; }
        public string Pin { get; set; }
        public Guid? CrmId { get; set; }
        public bool IsMainTerminal { get; set; } = true;
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
        public CultureInfo UICulture { get; set; } = CultureInfo.InvariantCulture;
        public IRestaurantSection RestaurantSection { get; set; }
        public ITerminalsGroup TerminalsGroup { get; set; }
        public IProductSize DefaultSize { get; set; }
        public void SetInfoForReports(string info, string source) { }
        public override string ToString() => Name;
    }

    public class Product : Entity, IProduct, ISimpleModifier, IChildModifier
    {
        public string FullName => Name;
        public new string Number { get; set; }
        public decimal Price { get; set; }
        public bool IsActive { get; set; } = true;
        public ProductType Type { get; set; } = ProductType.Product;
        public IProductCategory Category { get; set; }
        public ProductGroup Group { get; set; }
        public string Description { get; set; }
        public string DescriptionForeign { get; set; }
        public string FastCode { get; set; }
        public string MeasuringUnitName { get; set; } = "pcs";
        public decimal? TaxPercent { get; set; }
        public bool CanSetOpenPrice { get; set; }
        public TimeSpan? ExpirationTime { get; set; }
        public decimal FoodValueCaloricity { get; set; }
        public decimal FoodValueCarbohydrate { get; set; }
        public decimal FoodValueFat { get; set; }
        public decimal FoodValueProtein { get; set; }
        /// <summary>
        /// This stub always reports that there is no menu image and returns null image bytes; the
        /// host answers from the product's image in its menu.
        /// </summary>
        public bool HasMenuImage => false;
        public byte[] GetProductMenuImage() => null;
        public IProductScale Scale { get; set; }
        public List<Product> Modifiers { get; } = new List<Product>();
        IProduct ISimpleModifier.Product => this;
        IProduct IChildModifier.Product => this;
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; } = 1;
    }

    public class ProductGroup : Entity, IProductGroup, IGroupModifier
    {
        public new string Number { get; set; }
        public List<ProductGroup> Groups { get; } = new List<ProductGroup>();
        public List<Product> Products { get; } = new List<Product>();
        public IReadOnlyList<IProductGroup> TryGetChildGroups() => Groups;
        public IReadOnlyList<IProduct> TryGetChildProducts() => Products;
        public IReadOnlyList<IProductGroup> GetChildGroups(IOperationService operationService) => Groups;
        public IReadOnlyList<IProduct> GetChildProducts(IOperationService operationService) => Products;
        IProductGroup IGroupModifier.ProductGroup => this;
        IReadOnlyList<IChildModifier> IGroupModifier.Items => Products;
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; } = 1;
    }

    /// <summary>An order line: a product, or a modifier of one.</summary>
    public class Item : IOrderProductItem, IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        IProduct IOrderProductItem.Product => Product;
        IProduct IOrderModifierItem.Product => Product;
        public decimal Amount { get; set; } = 1;
        public decimal PayableAmount => Amount;
        public decimal Price { get; set; }
        public decimal Cost => Price * Amount;
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent => Product.TaxPercent;
        public List<Item> Modifiers { get; } = new List<Item>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    public class PaymentType : Entity, IPaymentType
    {
        public PaymentTypeKind Kind { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentItem : INewPaymentItemStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public PaymentType Type { get; set; }
        IPaymentType IPaymentItem.Type => Type;
        public bool IsPrepay { get; set; }
        public bool IsProcessed { get; set; }
        public string CardNumber { get; set; }
    }

    public class DiscountType : Entity, IDiscountType
    {
        public decimal Percent { get; set; }
    }

    public class AppliedDiscount : IDiscountItem, IAppliedDiscountItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public DiscountType DiscountType { get; set; }
        IDiscountType IDiscountItem.DiscountType => DiscountType;
        public IDiscountItem Discount => this;
        public decimal DiscountSum { get; set; }
        public Dictionary<Guid, decimal> ByItem { get; set; } = new Dictionary<Guid, decimal>();
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId => ByItem;
    }

    public class Client : Entity, IClient, IDiscountCard
    {
        public string CardNumber { get; set; }
        public List<string> Phones { get; } = new List<string>();
    }

    public class Order : IOrder, IKitchenOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public IOrderType OrderType { get; set; }
        public string OriginName { get; set; }
        public IUser Waiter { get; set; }
        public IUser Cashier { get; set; }
        public List<Entity> TableList { get; } = new List<Entity>();
        public IReadOnlyList<ITable> Tables => TableList;
        public List<Entity> GuestList { get; } = new List<Entity>();
        public IReadOnlyList<IGuest> Guests => GuestList;
        public List<Item> ItemList { get; } = new List<Item>();
        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        public List<PaymentItem> PaymentList { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList();
        public List<AppliedDiscount> DiscountList { get; } = new List<AppliedDiscount>();
        public IReadOnlyList<IDiscountItem> Discounts => DiscountList;
        public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts => DiscountList;
        public List<int> ChequeNumbers { get; } = new List<int>();
        public IReadOnlyList<int> FiscalChequeNumbers => ChequeNumbers;
        public List<Client> Clients { get; } = new List<Client>();
        public object BraratroCard51Info { get; set; }
        public bool IsDelivery => this is DeliveryOrder;
        public IEnumerable<Item> Lines => ItemList.Where(i => !i.Deleted).SelectMany(i => new[] { i }.Concat(i.Modifiers.Where(m => !m.Deleted)));
        public decimal FullSum => Lines.Sum(i => i.Cost);
        public decimal ResultSum => FullSum - DiscountList.Sum(d => d.DiscountSum);

        /// <summary>Spreads the discounts over the lines, as the host recalculates an order.</summary>
        public void Recalculate()
        {
            foreach (var line in Lines)
                line.ResultSum = line.Cost - DiscountList.Sum(d => d.ByItem.TryGetValue(line.Id, out var s) ? s : 0);
        }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public string Phone { get; set; }
        public string ExternalNumber { get; set; }
    }

    public class Screen : IScreen
    {
        public string Kind { get; set; }
        public IOrder Order { get; set; }
        public override string ToString() => Kind;
    }
    public class OrderEditScreen : Screen, IOrderEditScreen { }
    public class PaymentScreen : Screen, IOrderPayScreen { }
}
