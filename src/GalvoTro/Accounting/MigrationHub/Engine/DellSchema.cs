/*
 * Declares a fixed import schema of five sections: accounts, parties, items, bills and vouchers.
 * Each section has a key, a title, an icon name, a hint, an ordered set of columns and a list of
 * lowercase name hints. Each column records whether it is required, what kind of value it holds, a
 * hint, and alternative header spellings. Sections are looked up by key through the `All` array,
 * and columns within a section by canonical name. Both lookups ignore case and return null when
 * nothing matches.
 */
using System.Linq;
namespace GalvoTro.Accounting.MigrationHub.Engine;
/// <summary>
/// Value kinds a column can hold. For Choice columns, the permitted values appear only in each
/// column's hint text, because the enum carries no list of values.
/// </summary>
public enum ColKind { Text, Number, Date, Bool, Gstin, Pan, Phone, Email, Pin, Choice }
/// <summary>
/// Aliases is a params array, so each column definition below lists its alternative header
/// spellings directly after the hint. Record equality compares this array by reference, so two Col
/// values with equal-looking aliases but separate arrays are not equal.
/// </summary>
public sealed record Col(string Name, bool Required, ColKind Kind, string Hint, params string[] Aliases)
{
	/// <summary>
	/// Set through an object initializer. In the sections below it is set only on the single-amount
	/// column and its Dr/Cr companion, in Accounts, Parties and Vouchers. Items and Bills have no
	/// virtual columns.
	/// </summary>
	public bool Virtual { get; init; }
}
public sealed record SectionDef(string Key, string Title, string Icon, string Hint, Col[] Cols, string[] NameHints)
{
	/// <summary>
	/// Matches only the canonical Name, never an alias, using OrdinalIgnoreCase. For example,
	/// "openingdebit" finds OpeningDebit, but "Opening Dr" or "opening debit" returns null. If two
	/// columns shared a name, the first in array order would win.
	/// </summary>
	public Col? Find(string name) => Cols.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
}
public static class DellSchema
{
	/// <summary>
	/// Because this is a const, its value is copied into any assembly that references it at compile
	/// time.
	/// </summary>
	public const int Version = 1;
	/// <summary>
	/// Reads `All` when called, not when the class is initialised, so it sees all five sections. An
	/// unknown key returns null. For example, "ITEMS" returns the Items section because the
	/// comparison ignores case.
	/// </summary>
	public static SectionDef? Find(string key) => All.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));
	/// <summary>
	/// Accounts rows are either groups or ledgers, chosen by the required RowType column. A balance
	/// can be given as the OpeningDebit/OpeningCredit pair or as one OpeningBalance column with a
	/// DrCr side. Code is optional here, while Parties and Items require it. "Group Name" is an
	/// alias of Name, not of Group, whose aliases include "Parent Group" and "Under".
	/// </summary>
	public static readonly SectionDef Accounts = new("accounts", "Accounts", "layers", "Account groups and ledgers (cash, bank, income, expense, tax...) with opening balances.", new Col[]
	{
		new("RowType", true, ColKind.Choice, "Group or Ledger", "Type", "Row Type", "Kind", "Record Type"),
		new("Code", false, ColKind.Text, "Unique code", "Group Code", "Ledger Code", "Account Code", "Acc Code", "A/c Code", "Alias"),
		new("Name", true, ColKind.Text, "Group or ledger name", "Ledger Name", "Group Name", "Particulars", "Account Name", "Account", "A/c Name", "Name of Ledger", "Ledger"),
		new("Group", false, ColKind.Text, "Parent group / the ledger's group", "Parent", "Under", "Parent Group", "Account Group", "Under Group", "Primary Group", "Group Name Under"),
		new("Nature", false, ColKind.Choice, "Asset / Liability / Equity / Income / Expense", "Nature of Group", "Group Nature", "Account Nature"),
		new("AccountType", false, ColKind.Text, "Account type", "Acc Type", "Type of Account"),
		new("IsBank", false, ColKind.Bool, "Yes / No", "Is Bank", "Bank Account"),
		new("IsCash", false, ColKind.Bool, "Yes / No", "Is Cash", "Cash Account"),
		new("OpeningDebit", false, ColKind.Number, "Opening balance (debit)", "Opening Dr", "Debit", "Dr", "Opening Debit Balance", "Debit Balance", "Dr Amount"),
		new("OpeningCredit", false, ColKind.Number, "Opening balance (credit)", "Opening Cr", "Credit", "Cr", "Opening Credit Balance", "Credit Balance", "Cr Amount"),
		new("OpeningBalance", false, ColKind.Number, "One balance column (with Dr/Cr or sign)", "Opening Bal", "Opening", "Balance", "Closing Balance", "Op Balance", "Opening Amount", "Bal") { Virtual = true },
		new("DrCr", false, ColKind.Choice, "Dr or Cr for the balance", "Dr/Cr", "Balance Type", "Dr Cr", "Bal Type", "Side") { Virtual = true },
		new("Description", false, ColKind.Text, "Notes", "Narration", "Remarks", "Notes"),
	},
	new[] { "ledger", "account", "chart", "coa", "group", "trial", "tb", "master" });
	/// <summary>
	/// Type, Code and Name are required, with Type meant to separate customers from vendors. GSTIN,
	/// PAN, phone, email and PIN use their own ColKind values rather than Text. The opening balance
	/// follows the same two shapes as Accounts: a Dr/Cr pair or a virtual single column with DrCr.
	/// Category lists "Group" as an alias.
	/// </summary>
	public static readonly SectionDef Parties = new("parties", "Parties", "users", "Customers and vendors with GSTIN, address, credit terms and opening balance.", new Col[]
	{
		new("Type", true, ColKind.Choice, "Customer or Vendor", "Party Type", "Kind", "Customer/Vendor", "Category Type"),
		new("Code", true, ColKind.Text, "Unique party code", "Party Code", "Customer Code", "Vendor Code", "Supplier Code", "A/c Code", "Account Code", "Alias", "Id", "Code No"),
		new("Name", true, ColKind.Text, "Legal / ledger name", "Party Name", "Customer Name", "Vendor Name", "Supplier Name", "Legal Name", "Particulars", "Ledger Name", "Name of Party", "Company Name", "Display Name", "Account Name"),
		new("TradeName", false, ColKind.Text, "Trade / display name", "Trade Name", "Business Name", "Firm Name"),
		new("Gstin", false, ColKind.Gstin, "15-character GSTIN", "GST No", "GSTIN/UIN", "GST Number", "GSTIN No", "GST", "Tax Id", "GST Registration No", "Party GSTIN", "GSTN"),
		new("Pan", false, ColKind.Pan, "PAN", "PAN No", "Income Tax No", "Permanent Account Number", "PAN Number"),
		new("Phone", false, ColKind.Phone, "Phone / mobile", "Mobile", "Contact No", "Mobile No", "Phone No", "Telephone", "Contact Number", "Cell"),
		new("Email", false, ColKind.Email, "E-mail", "E-Mail", "Email Id", "Email Address", "Mail"),
		new("AddressLine1", false, ColKind.Text, "Address line 1", "Address", "Address 1", "Addr1", "Street", "Address Line 1", "Billing Address"),
		new("AddressLine2", false, ColKind.Text, "Address line 2", "Address 2", "Addr2", "Address Line 2", "Area"),
		new("City", false, ColKind.Text, "City", "Town", "District", "Place"),
		new("State", false, ColKind.Text, "State name", "State Name", "Province", "Place of Supply"),
		new("PinCode", false, ColKind.Pin, "PIN code", "Pincode", "Zip", "Postal Code", "Zip Code", "Pin"),
		new("CreditLimit", false, ColKind.Number, "Credit limit", "Credit Limit", "Limit"),
		new("CreditDays", false, ColKind.Number, "Credit days", "Credit Days", "Credit Period", "Payment Terms", "Due Days"),
		new("Category", false, ColKind.Text, "Business / Individual", "Party Category", "Group"),
		new("OpeningDebit", false, ColKind.Number, "Opening receivable", "Opening Dr", "Debit", "Dr", "Debit Balance", "Dr Amount"),
		new("OpeningCredit", false, ColKind.Number, "Opening payable", "Opening Cr", "Credit", "Cr", "Credit Balance", "Cr Amount"),
		new("OpeningBalance", false, ColKind.Number, "One balance column (with Dr/Cr or sign)", "Opening Bal", "Opening", "Balance", "Outstanding", "Closing Balance", "Op Balance", "Opening Amount", "Receivable", "Payable") { Virtual = true },
		new("DrCr", false, ColKind.Choice, "Dr or Cr for the balance", "Dr/Cr", "Balance Type", "Dr Cr", "Bal Type") { Virtual = true },
	}, new[] { "customer", "vendor", "supplier", "party", "parties", "debtor", "creditor", "client", "sundry" });
	/// <summary>
	/// Only Code and Name are required. Warehouse, Qty and Rate describe opening stock for one row,
	/// and per the hint a repeated row adds stock in another warehouse. SalesPrice lists "Rate" as
	/// an alias, while a separate column is named Rate for the opening stock rate, so Find("Rate")
	/// returns that stock-rate column. Code also lists its own name as an alias.
	/// </summary>
	public static readonly SectionDef Items = new("items", "Items", "box", "Item master with opening stock (repeat a row for another warehouse).", new Col[]
	{
		new("Code", true, ColKind.Text, "Unique item code", "Item Code", "Product Code", "Part No", "SKU Code", "Alias", "Item Id", "Code", "Part Number"),
		new("Name", true, ColKind.Text, "Item name", "Item Name", "Product Name", "Particulars", "Description of Goods", "Stock Item", "Name of Item", "Product", "Item"),
		new("Category", false, ColKind.Text, "Category", "Item Group", "Stock Group", "Group", "Product Category", "Item Category", "Under"),
		new("Unit", false, ColKind.Text, "Unit of measure", "UOM", "Units", "Base Unit", "Unit Name", "Measure"),
		new("ProductType", false, ColKind.Text, "Finished Goods / Raw Material / Service", "Product Type", "Item Type"),
		new("IsService", false, ColKind.Bool, "Yes / No", "Is Service", "Service"),
		new("StockTracked", false, ColKind.Bool, "Yes / No", "Stock Tracked", "Track Inventory", "Maintain Stock"),
		new("Barcode", false, ColKind.Text, "Barcode", "Bar Code", "EAN", "UPC"),
		new("Sku", false, ColKind.Text, "SKU", "Stock Keeping Unit"),
		new("ReorderLevel", false, ColKind.Number, "Reorder level", "Reorder Level", "Min Stock", "Minimum Stock", "Re-order Level"),
		new("SalesPrice", false, ColKind.Number, "Selling price", "Selling Price", "Sale Rate", "Sale Price", "Sales Rate", "Rate", "Price", "Sell Price"),
		new("CostPrice", false, ColKind.Number, "Purchase price", "Purchase Price", "Purchase Rate", "Cost", "Cost Price", "Buy Price"),
		new("Mrp", false, ColKind.Number, "MRP", "M.R.P", "Max Retail Price"),
		new("Warehouse", false, ColKind.Text, "Warehouse / godown", "Godown", "Location", "Store", "Branch"),
		new("Qty", false, ColKind.Number, "Opening stock quantity", "Quantity", "Closing Qty", "Opening Qty", "Stock", "Closing Stock", "Opening Stock", "Qty in Stock", "Balance Qty"),
		new("Rate", false, ColKind.Number, "Opening stock rate", "Opening Rate", "Stock Rate", "Avg Rate", "Average Cost"),
		new("Description", false, ColKind.Text, "Description", "Remarks", "Narration"),
	}, new[] { "item", "product", "stock", "inventory", "sku", "goods" });
	/// <summary>
	/// Type, PartyCode and BillNo are required. Per its hint, PartyCode may hold either a code or a
	/// name. Header fields such as dates, Pending and Total sit in the same row as the item-line
	/// fields from ItemCode through GstPercent, so a bill with lines can span several rows. Total
	/// lists the generic "Amount" as an alias, and there are no virtual columns.
	/// </summary>
	public static readonly SectionDef Bills = new("bills", "Bills", "file", "Outstanding and historical sales / purchase bills, with or without item lines.", new Col[]
	{
		new("Type", true, ColKind.Choice, "Sales or Purchase", "Bill Type", "Voucher Type", "Vch Type", "Document Type"),
		new("PartyCode", true, ColKind.Text, "Customer / vendor code or name", "Party", "Customer", "Vendor", "Party Name", "Customer Name", "Vendor Name", "Supplier", "Particulars", "Ledger", "Account Name", "Party Code"),
		new("BillNo", true, ColKind.Text, "Bill / invoice number", "Invoice No", "Bill No", "Reference", "Ref No", "Invoice Number", "Bill Number", "Voucher No", "Vch No", "Doc No", "Reference No", "Inv No"),
		new("BillDate", false, ColKind.Date, "Bill date", "Date", "Invoice Date", "Bill Dt", "Voucher Date", "Doc Date", "Posting Date"),
		new("DueDate", false, ColKind.Date, "Due date", "Due On", "Due Dt", "Payment Due Date", "Due"),
		new("Pending", false, ColKind.Number, "Pending (outstanding) amount", "Pending Amount", "Outstanding", "Balance", "Amount Due", "Balance Due", "Pending Amt", "Open Amount", "Unpaid", "Closing Balance"),
		new("Total", false, ColKind.Number, "Bill total incl. tax", "Bill Total", "Invoice Total", "Grand Total", "Invoice Amount", "Bill Amount", "Total Amount", "Net Amount", "Amount", "Gross Total"),
		new("ItemCode", false, ColKind.Text, "Item code", "Item", "Product Code", "Item Name", "Product", "Stock Item", "Particulars of Item"),
		new("Description", false, ColKind.Text, "Line description", "Item Description", "Narration", "Remarks"),
		new("Qty", false, ColKind.Number, "Line quantity", "Quantity", "Billed Qty", "Qty Billed"),
		new("Unit", false, ColKind.Text, "Line unit", "UOM", "Units"),
		new("Rate", false, ColKind.Number, "Line rate", "Price", "Unit Price", "Rate per Unit"),
		new("Discount", false, ColKind.Number, "Line discount", "Disc", "Discount Amount"),
		new("GstPercent", false, ColKind.Number, "GST %", "GST%", "Tax %", "GST", "Tax Rate", "GST Rate", "Tax Percent", "IGST %"),
	}, new[] { "bill", "invoice", "outstanding", "receivable", "payable", "sales register", "purchase register", "sale", "purchase", "pending" });
	/// <summary>
	/// Each row is one ledger line of a voucher, and Type, VoucherNo and Ledger are all required.
	/// Amounts come either as separate Debit and Credit columns or as the virtual Amount column
	/// with DrCr. "Ref No" is listed under both VoucherNo and Reference, and Narration lists its
	/// own name as an alias.
	/// </summary>
	public static readonly SectionDef Vouchers = new("vouchers", "Vouchers", "book", "The year's accounting entries: receipts, payments, journals, contra and sales / purchase postings.", new Col[]
	{
		new("Type", true, ColKind.Choice, "Receipt, Payment, Journal, Contra, Sales, Purchase, CreditNote, DebitNote", "Voucher Type", "Vch Type", "VchType", "Kind", "Type of Voucher", "Transaction Type", "Txn Type"),
		new("VoucherNo", true, ColKind.Text, "Voucher number", "Voucher No", "Vch No", "Number", "Voucher Number", "Doc No", "Entry No", "Txn No", "Ref No", "Vch. No."),
		new("Date", false, ColKind.Date, "Voucher date", "Voucher Date", "Vch Date", "Txn Date", "Entry Date", "Posting Date"),
		new("Ledger", true, ColKind.Text, "Ledger or party", "Account", "Particulars", "Ledger Name", "Party", "Account Name", "A/c", "Account Head"),
		new("Debit", false, ColKind.Number, "Debit amount", "Dr", "Debit Amount", "Dr Amount", "Debit Amt"),
		new("Credit", false, ColKind.Number, "Credit amount", "Cr", "Credit Amount", "Cr Amount", "Credit Amt"),
		new("Amount", false, ColKind.Number, "One amount column (with Dr/Cr)", "Amt", "Value", "Transaction Amount") { Virtual = true },
		new("DrCr", false, ColKind.Choice, "Dr or Cr for the amount", "Dr/Cr", "Dr Cr", "Side", "Debit/Credit") { Virtual = true },
		new("Narration", false, ColKind.Text, "Narration", "Remarks", "Note", "Description", "Memo"),
		new("Reference", false, ColKind.Text, "Bill / invoice number it relates to", "Ref No", "Bill No", "Invoice No", "Against", "Against Invoice"),
	}, new[] { "voucher", "daybook", "day book", "journal", "receipt", "payment", "contra", "transaction", "register", "ledger entries", "entries" });
	/// <summary>
	/// Must stay after the five section fields. Static fields are initialised in textual order, so
	/// declaring this earlier would fill it with nulls and break Find. The array order here is also
	/// the order Find searches.
	/// </summary>
	public static readonly SectionDef[] All = { Accounts, Parties, Items, Bills, Vouchers };
}
