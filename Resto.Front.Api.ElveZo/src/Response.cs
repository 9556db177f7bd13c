/*
 * Defines the object shapes that XmlSerializer reads and writes for several XML messages: a
 * response envelope with a status code and card info, an rkeeper envelope with card info, a check
 * and transaction entries, an RK7Query request holding one command, and an RK7QueryResult holding
 * a reference list, visits and an order. The classes have no logic. Their attributes alone bind
 * each property to an XML element or attribute name, and those names match case-sensitively. Every
 * leaf value is kept as a string, so parsing numbers, flags and dates falls to the code that reads
 * these objects. Types such as Order, Session, Creator and PCard29Info are nested in more than one
 * envelope, so changing one of them changes every message that contains it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Api.ElveZo
{
    /// <summary>
    /// Maps the lowercase response element. XmlRoot applies only when Response is the type handed
    /// to XmlSerializer; when a class is nested, the XmlElement on the owning property supplies the
    /// name.
    /// </summary>
    [XmlRoot(ElementName = "response")]
    public class Response
    {

        /// <summary>
        /// If the status element is absent, this stays null after deserialization, so reading
        /// Status.Code needs a null check first.
        /// </summary>
        [XmlElement(ElementName = "status")]
        public Status Status { get; set; }

        /// <summary>
        /// Rkeeper also nests the same PCard29Info shape, so both envelopes read the card block the
        /// same way.
        /// </summary>
        [XmlElement(ElementName = "PCard29Info")]
        public PCard29Info PCard29Info { get; set; }
    }

    /// <summary>
    /// Only the code attribute is mapped. Any text or child content inside status has no member to
    /// land in and is dropped.
    /// </summary>
    [XmlRoot(ElementName = "status")]
    public class Status
    {

        /// <summary>
        /// The code is kept as text, so comparisons against it are string matches, not numeric
        /// ones.
        /// </summary>
        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }
    }

    /// <summary>
    /// Every member is a child element with text content and is typed as string. An absent element
    /// leaves the property null, while an empty element such as &lt;Bonus/&gt; gives an empty
    /// string.
    /// </summary>
    [XmlRoot(ElementName = "PCard29Info")]
    public class PCard29Info
    {

        [XmlElement(ElementName = "Size")]
        public string Size { get; set; }

        [XmlElement(ElementName = "Deleted")]
        public string Deleted { get; set; }

        /// <summary>
        /// The value stays raw text, and no date format is applied here; whoever parses it has to
        /// pick the format and culture.
        /// </summary>
        [XmlElement(ElementName = "StopDate")]
        public string StopDate { get; set; }

        [XmlElement(ElementName = "Seize")]
        public string Seize { get; set; }

        [XmlElement(ElementName = "Holy")]
        public string Holy { get; set; }

        [XmlElement(ElementName = "Manager")]
        public string Manager { get; set; }

        [XmlElement(ElementName = "Locked")]
        public string Locked { get; set; }

        [XmlElement(ElementName = "WhyLock")]
        public string WhyLock { get; set; }

        [XmlElement(ElementName = "Holder")]
        public string Holder { get; set; }

        [XmlElement(ElementName = "HolderID")]
        public string HolderID { get; set; }

        [XmlElement(ElementName = "CardNumber")]
        public string CardNumber { get; set; }

        [XmlElement(ElementName = "Unpay")]
        public string Unpay { get; set; }

        /// <summary>
        /// Bonus, Discount, Summa and Sum2 through Sum8 arrive as text. Parsing them with the
        /// current culture can read a comma or a dot as the decimal separator differently from
        /// machine to machine, so an explicit culture is needed.
        /// </summary>
        [XmlElement(ElementName = "Bonus")]
        public string Bonus { get; set; }

        /// <summary>
        /// This Discount is a plain text element. It has no tie to the Discount class below, which
        /// maps the attribute-rich Discount elements inside Session.
        /// </summary>
        [XmlElement(ElementName = "Discount")]
        public string Discount { get; set; }

        [XmlElement(ElementName = "DiscLimit")]
        public string DiscLimit { get; set; }

        [XmlElement(ElementName = "Summa")]
        public string Summa { get; set; }

        [XmlElement(ElementName = "Sum2")]
        public string Sum2 { get; set; }

        [XmlElement(ElementName = "Sum3")]
        public string Sum3 { get; set; }

        [XmlElement(ElementName = "Sum4")]
        public string Sum4 { get; set; }

        [XmlElement(ElementName = "Sum5")]
        public string Sum5 { get; set; }

        [XmlElement(ElementName = "Sum6")]
        public string Sum6 { get; set; }

        [XmlElement(ElementName = "Sum7")]
        public string Sum7 { get; set; }

        [XmlElement(ElementName = "Sum8")]
        public string Sum8 { get; set; }

        [XmlElement(ElementName = "DopInfo")]
        public string DopInfo { get; set; }

        [XmlElement(ElementName = "ScreenInfo")]
        public string ScreenInfo { get; set; }

        [XmlElement(ElementName = "PrintInfo")]
        public string PrintInfo { get; set; }
    }

    /// <summary>
    /// ITEM, HOLDERS, INTERFACE, INTERFACES and EXTINFO form an uppercase chain under CHECK.
    /// Reaching the card code means walking EXTINFO.INTERFACES.INTERFACE.HOLDERS.ITEM.Cardcode, and
    /// any link in that chain can be null when its element is absent.
    /// </summary>
    [XmlRoot(ElementName = "ITEM")]
    public class ITEM
    {

        [XmlAttribute(AttributeName = "cardcode")]
        public string Cardcode { get; set; }
    }

    [XmlRoot(ElementName = "HOLDERS")]
    public class HOLDERS
    {

        /// <summary>
        /// Holds one ITEM child as a single object, not a list.
        /// </summary>
        [XmlElement(ElementName = "ITEM")]
        public ITEM ITEM { get; set; }
    }

    /// <summary>
    /// All four attributes are strings. The XML attribute named interface maps to the Interface
    /// string property here, which is separate from the Interface type used by Discount.
    /// </summary>
    [XmlRoot(ElementName = "INTERFACE")]
    public class INTERFACE
    {

        [XmlElement(ElementName = "HOLDERS")]
        public HOLDERS HOLDERS { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "mode")]
        public string Mode { get; set; }

        [XmlAttribute(AttributeName = "interface")]
        public string Interface { get; set; }
    }

    [XmlRoot(ElementName = "INTERFACES")]
    public class INTERFACES
    {

        /// <summary>
        /// Holds one INTERFACE child, and the current attribute sits beside it on the same element.
        /// </summary>
        [XmlElement(ElementName = "INTERFACE")]
        public INTERFACE INTERFACE { get; set; }

        [XmlAttribute(AttributeName = "current")]
        public string Current { get; set; }
    }

    [XmlRoot(ElementName = "EXTINFO")]
    public class EXTINFO
    {

        [XmlElement(ElementName = "INTERFACES")]
        public INTERFACES INTERFACES { get; set; }

        [XmlAttribute(AttributeName = "reservation")]
        public string Reservation { get; set; }
    }

    /// <summary>
    /// Attributes record the station, restaurant, cash server name, generation time, mode, locale
    /// and shift; EXTINFO and CHECKDATA are child elements. The generateddatetime and shiftdate
    /// values stay unparsed text.
    /// </summary>
    [XmlRoot(ElementName = "CHECK")]
    public class CHECK
    {

        [XmlElement(ElementName = "EXTINFO")]
        public EXTINFO EXTINFO { get; set; }

        [XmlAttribute(AttributeName = "stationcode")]
        public string Stationcode { get; set; }

        [XmlAttribute(AttributeName = "restaurantcode")]
        public string Restaurantcode { get; set; }

        [XmlAttribute(AttributeName = "cashservername")]
        public string Cashservername { get; set; }

        [XmlAttribute(AttributeName = "generateddatetime")]
        public string Generateddatetime { get; set; }

        [XmlAttribute(AttributeName = "chmode")]
        public string Chmode { get; set; }

        [XmlAttribute(AttributeName = "locale")]
        public string Locale { get; set; }

        [XmlAttribute(AttributeName = "shiftdate")]
        public string Shiftdate { get; set; }

        [XmlAttribute(AttributeName = "shiftnum")]
        public string Shiftnum { get; set; }

        /// <summary>
        /// CHECKDATA is declared after the attributes, but since it is an element it is written as
        /// a child. Attributes always go into the start tag, whatever their position among the
        /// members.
        /// </summary>
        [XmlElement(ElementName = "CHECKDATA")]
        public CHECKDATA CHECKDATA { get; set; }
    }

    /// <summary>
    /// Maps the lowercase rkeeper root. It carries card info, a check and any number of
    /// RKTransactInfoEx entries, with objectDateTime and cardCode as attributes.
    /// </summary>
    [XmlRoot(ElementName = "rkeeper")]
    public class Rkeeper
    {

        [XmlElement(ElementName = "PCard29Info")]
        public PCard29Info PCard29Info { get; set; }

        [XmlElement(ElementName = "CHECK")]
        public CHECK CHECK { get; set; }

        [XmlAttribute(AttributeName = "objectDateTime")]
        public string ObjectDateTime { get; set; }

        [XmlAttribute(AttributeName = "cardCode")]
        public string CardCode { get; set; }

        /// <summary>
        /// XmlElement on a List makes each RKTransactInfoEx a direct sibling child of rkeeper with
        /// no wrapping element. When serializing, a null or empty list writes nothing.
        /// </summary>
        [XmlElement(ElementName = "RKTransactInfoEx")]
        public List<RKTransactInfoEx> RKTransactInfoEx { get; set; }
    }

    /// <summary>
    /// Repeated inside Session. Everything is an attribute except the single Interface child.
    /// </summary>
    [XmlRoot(ElementName = "Discount")]
    public class Discount
    {

        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        [XmlElement(ElementName = "Interface")]
        public Interface Interface { get; set; }

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "uni")]
        public string Uni { get; set; }

        [XmlAttribute(AttributeName = "line_guid")]
        public string Line_guid { get; set; }

        [XmlAttribute(AttributeName = "state")]
        public string State { get; set; }

        [XmlAttribute(AttributeName = "guid")]
        public string Guid { get; set; }

        /// <summary>
        /// amount and maxamount are text. Comparing them as strings orders "100" before "20", so
        /// they must be parsed before any numeric check.
        /// </summary>
        [XmlAttribute(AttributeName = "amount")]
        public string Amount { get; set; }

        [XmlAttribute(AttributeName = "maxamount")]
        public string Maxamount { get; set; }

        /// <summary>
        /// The spelling cardCode here, CardCode on Item and cardcode on ITEM are three different
        /// XML names, and each must match the document exactly.
        /// </summary>
        [XmlAttribute(AttributeName = "cardCode")]
        public string CardCode { get; set; }
    }

    /// <summary>
    /// Groups repeated Discount and Dish lines with single Station, Author, Creator, PriceScale and
    /// TradeGroup children. RK7CMD holds one Session, while Order holds a list of them.
    /// </summary>
    [XmlRoot(ElementName = "Session")]
    public class Session
    {

        /// <summary>
        /// Discount lines appear as repeated siblings with no wrapper. When building a request,
        /// leaving this null or empty omits them from the output.
        /// </summary>
        [XmlElement(ElementName = "Discount")]
        public List<Discount> Discount { get; set; }

        [XmlElement(ElementName = "Station")]
        public Station Station { get; set; }

        [XmlElement(ElementName = "Author")]
        public Author Author { get; set; }

        [XmlElement(ElementName = "Creator")]
        public Creator Creator { get; set; }

        [XmlElement(ElementName = "Dish")]
        public List<Dish> Dish { get; set; }

        [XmlElement(ElementName = "PriceScale")]
        public PriceScale PriceScale { get; set; }

        [XmlElement(ElementName = "TradeGroup")]
        public TradeGroup TradeGroup { get; set; }

        [XmlAttribute(AttributeName = "uni")]
        public string Uni { get; set; }

        [XmlAttribute(AttributeName = "line_guid")]
        public string Line_guid { get; set; }

        [XmlAttribute(AttributeName = "state")]
        public string State { get; set; }

        [XmlAttribute(AttributeName = "sessionID")]
        public string SessionID { get; set; }

        /// <summary>
        /// isDraft and printed stay text. bool.Parse would reject a value such as 1, so readers
        /// have to handle whatever text actually appears.
        /// </summary>
        [XmlAttribute(AttributeName = "isDraft")]
        public string IsDraft { get; set; }

        [XmlAttribute(AttributeName = "remindTime")]
        public string RemindTime { get; set; }

        [XmlAttribute(AttributeName = "startService")]
        public string StartService { get; set; }

        [XmlAttribute(AttributeName = "printed")]
        public string Printed { get; set; }

        [XmlAttribute(AttributeName = "cookMins")]
        public string CookMins { get; set; }
    }

    /// <summary>
    /// Holds one command. CMD and RefName are attributes, and Order and Session are optional
    /// children. When serializing, null members are left out, so a request carries only what the
    /// caller fills in.
    /// </summary>
    [XmlRoot(ElementName = "RK7CMD")]
    public class RK7CMD
    {

        [XmlElement(ElementName = "Order")]
        public Order Order { get; set; }

        [XmlElement(ElementName = "Session")]
        public Session Session { get; set; }

        [XmlAttribute(AttributeName = "CMD")]
        public string CMD { get; set; }

        [XmlAttribute(AttributeName = "RefName")]
        public string RefName { get; set; }
    }

    /// <summary>
    /// Wraps exactly one RK7CMD. Serializing it yields &lt;RK7Query&gt;&lt;RK7CMD
    /// .../&gt;&lt;/RK7Query&gt; plus xsi and xsd namespace declarations, unless an empty
    /// XmlSerializerNamespaces is passed to Serialize.
    /// </summary>
    [XmlRoot(ElementName = "RK7Query")]
    public class RK7Query
    {

        [XmlElement(ElementName = "RK7CMD")]
        public RK7CMD RK7CMD { get; set; }
    }

    /// <summary>
    /// Carries only the ClassName attribute of a nested Childs element.
    /// </summary>
    [XmlRoot(ElementName = "Childs")]
    public class Childs
    {

        [XmlAttribute(AttributeName = "ClassName")]
        public string ClassName { get; set; }
    }

    /// <summary>
    /// Apart from Childs, every member is an attribute. Attributes missing from the XML leave their
    /// properties null. Attributes in the XML with no matching member are skipped; XmlSerializer
    /// only reports them through its UnknownAttribute event if a handler is attached.
    /// </summary>
    [XmlRoot(ElementName = "Item")]
    public class Item
    {

        [XmlElement(ElementName = "Childs")]
        public Childs Childs { get; set; }

        [XmlAttribute(AttributeName = "Ident")]
        public string Ident { get; set; }

        [XmlAttribute(AttributeName = "ItemIdent")]
        public string ItemIdent { get; set; }

        [XmlAttribute(AttributeName = "SourceIdent")]
        public string SourceIdent { get; set; }

        [XmlAttribute(AttributeName = "GUIDString")]
        public string GUIDString { get; set; }

        [XmlAttribute(AttributeName = "AssignChildsOnServer")]
        public string AssignChildsOnServer { get; set; }

        [XmlAttribute(AttributeName = "ActiveHierarchy")]
        public string ActiveHierarchy { get; set; }

        [XmlAttribute(AttributeName = "Code")]
        public string Code { get; set; }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "AltName")]
        public string AltName { get; set; }

        [XmlAttribute(AttributeName = "MainParentIdent")]
        public string MainParentIdent { get; set; }

        [XmlAttribute(AttributeName = "Status")]
        public string Status { get; set; }

        /// <summary>
        /// The underscores in the VisualType_ names are part of the XML attribute names and are
        /// matched literally.
        /// </summary>
        [XmlAttribute(AttributeName = "VisualType_Image")]
        public string VisualType_Image { get; set; }

        [XmlAttribute(AttributeName = "VisualType_BColor")]
        public string VisualType_BColor { get; set; }

        [XmlAttribute(AttributeName = "VisualType_TextColor")]
        public string VisualType_TextColor { get; set; }

        [XmlAttribute(AttributeName = "VisualType_Flags")]
        public string VisualType_Flags { get; set; }

        [XmlAttribute(AttributeName = "CardCode")]
        public string CardCode { get; set; }

        [XmlAttribute(AttributeName = "UsersSID")]
        public string UsersSID { get; set; }

        [XmlAttribute(AttributeName = "WindowsName")]
        public string WindowsName { get; set; }

        [XmlAttribute(AttributeName = "GCExtCode")]
        public string GCExtCode { get; set; }

        [XmlAttribute(AttributeName = "LargeImagePath")]
        public string LargeImagePath { get; set; }

        [XmlAttribute(AttributeName = "EmployeeEMail")]
        public string EmployeeEMail { get; set; }

        [XmlAttribute(AttributeName = "PagerCode")]
        public string PagerCode { get; set; }

        [XmlAttribute(AttributeName = "PagerType")]
        public string PagerType { get; set; }

        [XmlAttribute(AttributeName = "Flags")]
        public string Flags { get; set; }

        [XmlAttribute(AttributeName = "DBLang")]
        public string DBLang { get; set; }

        [XmlAttribute(AttributeName = "Brigade")]
        public string Brigade { get; set; }

        [XmlAttribute(AttributeName = "DefServPosition")]
        public string DefServPosition { get; set; }

        [XmlAttribute(AttributeName = "DefaultRestaurant")]
        public string DefaultRestaurant { get; set; }

        [XmlAttribute(AttributeName = "AuthUserName")]
        public string AuthUserName { get; set; }

        [XmlAttribute(AttributeName = "UserAttribute1")]
        public string UserAttribute1 { get; set; }

        [XmlAttribute(AttributeName = "UserAttribute2")]
        public string UserAttribute2 { get; set; }

        [XmlAttribute(AttributeName = "UserAttribute3")]
        public string UserAttribute3 { get; set; }

        [XmlAttribute(AttributeName = "DBAltLang")]
        public string DBAltLang { get; set; }

        [XmlAttribute(AttributeName = "PassData")]
        public string PassData { get; set; }
    }

    /// <summary>
    /// Wraps the repeated Item elements of a reference listing.
    /// </summary>
    [XmlRoot(ElementName = "Items")]
    public class Items
    {

        /// <summary>
        /// Item elements are read as direct siblings under Items; their order in the list follows
        /// their order in the document.
        /// </summary>
        [XmlElement(ElementName = "Item")]
        public List<Item> Item { get; set; }
    }

    /// <summary>
    /// Describes one reference: its header attributes plus the Items list. MinIdent and MaxIdent
    /// are strings, so a range check needs parsing first, because as text "10" sorts before "9".
    /// </summary>
    [XmlRoot(ElementName = "RK7Reference")]
    public class RK7Reference
    {

        [XmlElement(ElementName = "Items")]
        public Items Items { get; set; }

        [XmlAttribute(AttributeName = "DataVersion")]
        public string DataVersion { get; set; }

        [XmlAttribute(AttributeName = "ClassName")]
        public string ClassName { get; set; }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "MinIdent")]
        public string MinIdent { get; set; }

        [XmlAttribute(AttributeName = "MaxIdent")]
        public string MaxIdent { get; set; }

        [XmlAttribute(AttributeName = "ViewRight")]
        public string ViewRight { get; set; }

        [XmlAttribute(AttributeName = "UpdateRight")]
        public string UpdateRight { get; set; }

        [XmlAttribute(AttributeName = "ChildRight")]
        public string ChildRight { get; set; }

        [XmlAttribute(AttributeName = "DeleteRight")]
        public string DeleteRight { get; set; }

        [XmlAttribute(AttributeName = "XMLExport")]
        public string XMLExport { get; set; }

        [XmlAttribute(AttributeName = "XMLMask")]
        public string XMLMask { get; set; }
    }

    /// <summary>
    /// Which children are filled depends on the command answered: RK7Reference, Visit entries or an
    /// Order. Children that are absent stay null.
    /// </summary>
    [XmlRoot(ElementName = "RK7QueryResult")]
    public class RK7QueryResult
    {

        [XmlElement(ElementName = "RK7Reference")]
        public RK7Reference RK7Reference { get; set; }

        [XmlAttribute(AttributeName = "ServerVersion")]
        public string ServerVersion { get; set; }

        [XmlAttribute(AttributeName = "XmlVersion")]
        public string XmlVersion { get; set; }

        [XmlAttribute(AttributeName = "NetName")]
        public string NetName { get; set; }

        /// <summary>
        /// Status and ErrorText come back as raw attribute text. The serializer does not interpret
        /// them, so a failed result still deserializes, with its absent content members left null.
        /// </summary>
        [XmlAttribute(AttributeName = "Status")]
        public string Status { get; set; }

        [XmlAttribute(AttributeName = "CMD")]
        public string CMD { get; set; }

        [XmlAttribute(AttributeName = "ErrorText")]
        public string ErrorText { get; set; }

        [XmlAttribute(AttributeName = "DateTime")]
        public string DateTime { get; set; }

        [XmlAttribute(AttributeName = "WorkTime")]
        public string WorkTime { get; set; }

        [XmlAttribute(AttributeName = "Processed")]
        public string Processed { get; set; }

        /// <summary>
        /// Visit elements sit directly under RK7QueryResult as repeated siblings, with no Visits
        /// wrapper.
        /// </summary>
        [XmlElement(ElementName = "Visit")]
        public List<Visit> Visit { get; set; }

        [XmlElement(ElementName = "Order")]
        public Order Order { get; set; }

        [XmlAttribute(AttributeName = "lastversion")]
        public string Lastversion { get; set; }
    }

    [XmlRoot(ElementName = "Guest")]
    public class Guest
    {

        [XmlAttribute(AttributeName = "GuestLabel")]
        public string GuestLabel { get; set; }
    }

    /// <summary>
    /// The count attribute is text and is independent of the Guest children. Because Guest is a
    /// single property, the object holds one Guest.
    /// </summary>
    [XmlRoot(ElementName = "Guests")]
    public class Guests
    {

        [XmlElement(ElementName = "Guest")]
        public Guest Guest { get; set; }

        [XmlAttribute(AttributeName = "count")]
        public string Count { get; set; }
    }

    /// <summary>
    /// Order maps attributes in two naming styles: PascalCase such as OrderID and TableID, and
    /// camelCase such as visit, orderIdent and seqNumber. XML names are case-sensitive, so each
    /// property matches only its own spelling. The same class serves RK7CMD, RK7QueryResult and
    /// Orders.
    /// </summary>
    [XmlRoot(ElementName = "Order")]
    public class Order
    {

        [XmlAttribute(AttributeName = "OrderID")]
        public string OrderID { get; set; }

        [XmlAttribute(AttributeName = "OrderName")]
        public string OrderName { get; set; }

        [XmlAttribute(AttributeName = "url")]
        public string Url { get; set; }

        [XmlAttribute(AttributeName = "Version")]
        public string Version { get; set; }

        /// <summary>
        /// The crc32 value is kept as the received text and is not checked here.
        /// </summary>
        [XmlAttribute(AttributeName = "crc32")]
        public string Crc32 { get; set; }

        [XmlAttribute(AttributeName = "guid")]
        public string Guid { get; set; }

        [XmlAttribute(AttributeName = "TableID")]
        public string TableID { get; set; }

        [XmlAttribute(AttributeName = "TableCode")]
        public string TableCode { get; set; }

        [XmlAttribute(AttributeName = "OrderCategID")]
        public string OrderCategID { get; set; }

        [XmlAttribute(AttributeName = "OrderCategCode")]
        public string OrderCategCode { get; set; }

        [XmlAttribute(AttributeName = "WaiterID")]
        public string WaiterID { get; set; }

        [XmlAttribute(AttributeName = "WaiterCode")]
        public string WaiterCode { get; set; }

        /// <summary>
        /// OrderSum, ToPaySum and PriceListSum are strings. Adding two of them with + joins the
        /// text instead of summing, so "10" + "5" gives "105"; parse them first.
        /// </summary>
        [XmlAttribute(AttributeName = "OrderSum")]
        public string OrderSum { get; set; }

        [XmlAttribute(AttributeName = "ToPaySum")]
        public string ToPaySum { get; set; }

        [XmlAttribute(AttributeName = "PriceListSum")]
        public string PriceListSum { get; set; }

        [XmlAttribute(AttributeName = "TotalPieces")]
        public string TotalPieces { get; set; }

        [XmlAttribute(AttributeName = "Finished")]
        public string Finished { get; set; }

        [XmlAttribute(AttributeName = "Bill")]
        public string Bill { get; set; }

        /// <summary>
        /// CreateTime, FinishTime and BillTime are unparsed text, like openTime further down.
        /// </summary>
        [XmlAttribute(AttributeName = "CreateTime")]
        public string CreateTime { get; set; }

        [XmlAttribute(AttributeName = "FinishTime")]
        public string FinishTime { get; set; }

        [XmlAttribute(AttributeName = "Dessert")]
        public string Dessert { get; set; }

        [XmlAttribute(AttributeName = "BillTime")]
        public string BillTime { get; set; }

        [XmlElement(ElementName = "Creator")]
        public Creator Creator { get; set; }

        [XmlElement(ElementName = "Waiter")]
        public Waiter Waiter { get; set; }

        [XmlElement(ElementName = "OrderCategory")]
        public OrderCategory OrderCategory { get; set; }

        [XmlElement(ElementName = "OrderType")]
        public OrderType OrderType { get; set; }

        [XmlElement(ElementName = "Table")]
        public Table Table { get; set; }

        [XmlElement(ElementName = "Station")]
        public Station Station { get; set; }

        [XmlElement(ElementName = "Guests")]
        public Guests Guests { get; set; }

        /// <summary>
        /// Session elements are repeated directly under Order, unlike RK7CMD, which maps a single
        /// Session.
        /// </summary>
        [XmlElement(ElementName = "Session")]
        public List<Session> Session { get; set; }

        /// <summary>
        /// The lowercase visit attribute is plain text and is unrelated to the Visit element class.
        /// </summary>
        [XmlAttribute(AttributeName = "visit")]
        public string Visit { get; set; }

        [XmlAttribute(AttributeName = "orderIdent")]
        public string OrderIdent { get; set; }

        [XmlAttribute(AttributeName = "unpaidSum")]
        public string UnpaidSum { get; set; }

        [XmlAttribute(AttributeName = "discountSum")]
        public string DiscountSum { get; set; }

        [XmlAttribute(AttributeName = "seqNumber")]
        public string SeqNumber { get; set; }

        [XmlAttribute(AttributeName = "paid")]
        public string Paid { get; set; }

        [XmlAttribute(AttributeName = "persistentComment")]
        public string PersistentComment { get; set; }

        [XmlAttribute(AttributeName = "nonPersistentComment")]
        public string NonPersistentComment { get; set; }

        [XmlAttribute(AttributeName = "openTime")]
        public string OpenTime { get; set; }

        [XmlAttribute(AttributeName = "cookMins")]
        public string CookMins { get; set; }
    }

    /// <summary>
    /// Wraps the repeated Order elements of a visit.
    /// </summary>
    [XmlRoot(ElementName = "Orders")]
    public class Orders
    {

        [XmlElement(ElementName = "Order")]
        public List<Order> Order { get; set; }
    }

    /// <summary>
    /// Holds the guests and orders of one visit. VisitID, guid, Finished and GuestsCount are
    /// attributes kept as text.
    /// </summary>
    [XmlRoot(ElementName = "Visit")]
    public class Visit
    {

        [XmlElement(ElementName = "Guests")]
        public Guests Guests { get; set; }

        [XmlElement(ElementName = "Orders")]
        public Orders Orders { get; set; }

        [XmlAttribute(AttributeName = "VisitID")]
        public string VisitID { get; set; }

        [XmlAttribute(AttributeName = "guid")]
        public string Guid { get; set; }

        [XmlAttribute(AttributeName = "Finished")]
        public string Finished { get; set; }

        /// <summary>
        /// GuestsCount is separate from the count attribute on Guests, and nothing here keeps the
        /// two in step.
        /// </summary>
        [XmlAttribute(AttributeName = "GuestsCount")]
        public string GuestsCount { get; set; }
    }

    /// <summary>
    /// A plain id, code and name triple, nested under both Creator and Waiter.
    /// </summary>
    [XmlRoot(ElementName = "Role")]
    public class Role
    {

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Creator and Waiter have the same members but are separate classes. A value of one cannot be
    /// assigned to the other without copying its fields.
    /// </summary>
    [XmlRoot(ElementName = "Creator")]
    public class Creator
    {

        [XmlElement(ElementName = "Role")]
        public Role Role { get; set; }

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Maps the Waiter element of an order with the same id, code, name and Role layout as Creator.
    /// </summary>
    [XmlRoot(ElementName = "Waiter")]
    public class Waiter
    {

        [XmlElement(ElementName = "Role")]
        public Role Role { get; set; }

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
    }

}
