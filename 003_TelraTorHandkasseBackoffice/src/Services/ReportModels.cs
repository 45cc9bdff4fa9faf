/*
 * Data shapes for cash and report JSON, mapped to snake_case names by JsonPropertyName, covering
 * the cash overview, yearly statistics, cash entry and opening balance requests, and the quarterly
 * cash book report. The computed properties only read the deserialized values. They format money
 * as N2 with a euro sign in the current culture, replace blank text with an en dash, and reformat
 * date strings as dd.MM.yyyy. CashBookReportDto.JournalItems merges its cash lines and PayPal
 * lines into one sorted list of CashBookJournalLine rows, using FromCash and FromPayPal. The
 * BarPercent properties are never read from JSON and stay 0 until a caller assigns them.
 */
using System.Text.Json.Serialization;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Current cash state with its entries. The opening fields are all nullable, and HasOpeningBalance
/// is a separate flag, so a caller should test the flag rather than infer it from OpeningBalance
/// being null.
/// </summary>
public sealed class CashOverviewDto
{
    [JsonPropertyName("balance")]
    public decimal Balance { get; set; }

    [JsonPropertyName("expense_total")]
    public decimal ExpenseTotal { get; set; }

    [JsonPropertyName("has_opening_balance")]
    public bool HasOpeningBalance { get; set; }

    [JsonPropertyName("opening_balance")]
    public decimal? OpeningBalance { get; set; }

    [JsonPropertyName("opening_balance_id")]
    public long? OpeningBalanceId { get; set; }

    [JsonPropertyName("opening_date")]
    public string? OpeningDate { get; set; }

    [JsonPropertyName("opening_notes")]
    public string? OpeningNotes { get; set; }

    [JsonPropertyName("items")]
    public List<CashEntryDto> Items { get; set; } = new();
}

/// <summary>
/// Totals for one year plus ranked lists. The *Text properties use the current culture, so under a
/// German culture a SalesTotal of 1234.5 renders as "1.234,50 €".
/// </summary>
public sealed class StatisticsDto
{
    [JsonPropertyName("year")]
    public int Year { get; set; }

    [JsonPropertyName("sale_count")]
    public int SaleCount { get; set; }

    [JsonPropertyName("sales_total")]
    public decimal SalesTotal { get; set; }

    [JsonPropertyName("average_sale")]
    public decimal AverageSale { get; set; }

    [JsonPropertyName("paid_total")]
    public decimal PaidTotal { get; set; }

    [JsonPropertyName("open_total")]
    public decimal OpenTotal { get; set; }

    [JsonPropertyName("unique_members")]
    public int UniqueMembers { get; set; }

    [JsonPropertyName("top_articles")]
    public List<StatisticsArticleDto> TopArticles { get; set; } = new();

    [JsonPropertyName("top_members")]
    public List<StatisticsMemberDto> TopMembers { get; set; } = new();

    [JsonPropertyName("months")]
    public List<StatisticsMonthDto> Months { get; set; } = new();

    [JsonPropertyName("payment_methods")]
    public List<StatisticsPaymentMethodDto> PaymentMethods { get; set; } = new();

    public string SalesTotalText => $"{SalesTotal:N2} €";

    public string AverageSaleText => $"{AverageSale:N2} €";

    public string PaidTotalText => $"{PaidTotal:N2} €";

    public string OpenTotalText => $"{OpenTotal:N2} €";
}

/// <summary>
/// One month of the year. BarPercent is not sent: StatisticsViewModel sets it against the
/// strongest month.
/// </summary>
public sealed class StatisticsMonthDto
{
    [JsonPropertyName("month")]
    public int Month { get; set; }

    [JsonPropertyName("sale_count")]
    public int SaleCount { get; set; }

    [JsonPropertyName("revenue")]
    public decimal Revenue { get; set; }

    /// <summary>
    /// JsonIgnore keeps this out of both reading and writing, so after deserialization it is 0
    /// until the view model sets it.
    /// </summary>
    [JsonIgnore]
    public double BarPercent { get; set; }

    /// <summary>
    /// The month's name in the current culture; a month outside 1 to 12 is shown as its number.
    /// </summary>
    public string MonthText => Month is >= 1 and <= 12
        ? System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Month)
        : Month.ToString();

    public string RevenueText => $"{Revenue:N2} €";
}

/// <summary>
/// Quantity is a decimal, so fractional article quantities survive deserialization without
/// rounding.
/// </summary>
public sealed class StatisticsArticleDto
{
    [JsonPropertyName("article_name")]
    public string ArticleName { get; set; } = string.Empty;

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("revenue")]
    public decimal Revenue { get; set; }

    /// <summary>
    /// Excluded from JSON; the value is assigned by the caller after loading.
    /// </summary>
    [JsonIgnore]
    public double BarPercent { get; set; }

    public string RevenueText => $"{Revenue:N2} €";
}

/// <summary>
/// One ranked member: a sale count and revenue as sent. The bar width is left for the caller.
/// </summary>
public sealed class StatisticsMemberDto
{
    [JsonPropertyName("member_name")]
    public string MemberName { get; set; } = string.Empty;

    [JsonPropertyName("sale_count")]
    public int SaleCount { get; set; }

    [JsonPropertyName("revenue")]
    public decimal Revenue { get; set; }

    /// <summary>
    /// Excluded from JSON like the other BarPercent fields, so it starts at 0.
    /// </summary>
    [JsonIgnore]
    public double BarPercent { get; set; }

    public string RevenueText => $"{Revenue:N2} €";
}

/// <summary>
/// Booked payments of one method, counted by payment date.
/// </summary>
public sealed class StatisticsPaymentMethodDto
{
    [JsonPropertyName("method")]
    public string Method { get; set; } = string.Empty;

    [JsonPropertyName("payment_count")]
    public int PaymentCount { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    /// <summary>
    /// The labels of PaymentDto.MethodText; unknown codes pass through.
    /// </summary>
    public string MethodText => PaymentDto.GetMethodText(Method);

    public string AmountText => $"{Amount:N2} €";
}

/// <summary>
/// One row of the cash overview. The *Display properties turn null, empty or whitespace text into
/// "–" so the grid never shows a blank cell.
/// </summary>
public sealed class CashEntryDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("expense_category")]
    public string? ExpenseCategory { get; set; }

    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; set; }

    [JsonPropertyName("counterparty")]
    public string? Counterparty { get; set; }

    [JsonPropertyName("receipt_number")]
    public string? ReceiptNumber { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("created_by_name")]
    public string? CreatedByName { get; set; }

    [JsonPropertyName("payment_id")]
    public long? PaymentId { get; set; }

    [JsonPropertyName("member_name")]
    public string? MemberName { get; set; }

    [JsonPropertyName("transaction_date")]
    public string TransactionDate { get; set; } = string.Empty;

    /// <summary>
    /// DateTime.TryParse uses the current culture. An unparseable string yields DateTime.MinValue,
    /// so such rows sort before every real date when ordered ascending.
    /// </summary>
    public DateTime TransactionDateSort =>
        DateTime.TryParse(TransactionDate, out var value)
            ? value
            : DateTime.MinValue;

    /// <summary>
    /// Relies on MinValue as the failed-parse marker: those rows show the raw string unchanged.
    /// Parsed values lose any time part in the dd.MM.yyyy output.
    /// </summary>
    public string TransactionDateText =>
        TransactionDateSort == DateTime.MinValue
            ? TransactionDate
            : TransactionDateSort.ToString("dd.MM.yyyy");

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("type_label")]
    public string TypeLabel { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// The "–" default applies only when the key is missing. An explicit JSON null sets null, which
    /// PaymentMethodDisplay then maps back to "–".
    /// </summary>
    [JsonPropertyName("payment_method_label")]
    public string PaymentMethodLabel { get; set; } = "–";

    [JsonPropertyName("sale_items")]
    public string SaleItems { get; set; } = string.Empty;

    public string AmountText => $"{Amount:N2} €";

    /// <summary>
    /// The null-forgiving operator is sound here because IsNullOrWhiteSpace has already excluded
    /// null.
    /// </summary>
    public string ExpenseCategoryDisplay =>
        string.IsNullOrWhiteSpace(ExpenseCategory)

            ? "–"

            : ExpenseCategory!;

    public string PaymentMethodDisplay =>
        string.IsNullOrWhiteSpace(PaymentMethodLabel)

            ? "–"

            : PaymentMethodLabel;

    public string CounterpartyDisplay =>
        string.IsNullOrWhiteSpace(Counterparty)

            ? "–"

            : Counterparty!;

    public string ReceiptNumberDisplay =>
        string.IsNullOrWhiteSpace(ReceiptNumber)

            ? "–"

            : ReceiptNumber!;

    public string CreatedByDisplay =>
        string.IsNullOrWhiteSpace(CreatedByName)

            ? "–"

            : CreatedByName!;

    public string MemberDisplay =>
        string.IsNullOrWhiteSpace(MemberName)

            ? "–"

            : MemberName!;

    public string SaleItemsDisplay =>
        string.IsNullOrWhiteSpace(SaleItems)

            ? "–"

            : SaleItems;

    /// <summary>
    /// Only Notes is checked for blankness. An empty Description with notes "x" gives " · x", with
    /// a leading separator.
    /// </summary>
    public string DescriptionDisplay =>
        string.IsNullOrWhiteSpace(Notes)

            ? Description
            : Description + " · " + Notes;

    /// <summary>
    /// An exact, case-sensitive comparison against two type codes. Every other value, including an
    /// empty Type, reports true.
    /// </summary>
    public bool CanDelete => Type != "Payment" && Type != "OpeningBalance";
}

/// <summary>
/// A cash movement as CashManagementViewModel sends it; the expense fields stay null for other
/// types.
/// </summary>
public sealed class CashEntryRequest
{
    /// <summary>
    /// Only the type, amount, date and description are always sent. The nullable expense fields
    /// serialize as JSON null when unset.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Kept as a string, so the date format is entirely whatever the caller puts here.
    /// </summary>
    [JsonPropertyName("transaction_date")]
    public string TransactionDate { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("expense_category")]
    public string? ExpenseCategory { get; set; }

    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; set; }

    [JsonPropertyName("counterparty")]
    public string? Counterparty { get; set; }

    [JsonPropertyName("receipt_number")]
    public string? ReceiptNumber { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>
/// Body for setting the opening balance: amount, date string and optional notes.
/// </summary>
public sealed class OpeningBalanceRequest
{
    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("transaction_date")]
    public string TransactionDate { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>
/// A cash book for one period. It holds cash lines with running balances and optional PayPal lines,
/// and the totals come precomputed from the server.
/// </summary>
public sealed class CashBookReportDto
{
    [JsonPropertyName("department_name")]
    public string DepartmentName { get; set; } = string.Empty;

    [JsonPropertyName("year")]
    public int Year { get; set; }

    [JsonPropertyName("quarter")]
    public int Quarter { get; set; }

    [JsonPropertyName("period_label")]
    public string PeriodLabel { get; set; } = string.Empty;

    [JsonPropertyName("from_date")]
    public string FromDate { get; set; } = string.Empty;

    [JsonPropertyName("to_date")]
    public string ToDate { get; set; } = string.Empty;

    [JsonPropertyName("opening_balance")]
    public decimal OpeningBalance { get; set; }

    [JsonPropertyName("opening_adjustment")]
    public decimal OpeningAdjustment { get; set; }

    [JsonPropertyName("income_total")]
    public decimal IncomeTotal { get; set; }

    [JsonPropertyName("expense_total")]
    public decimal ExpenseTotal { get; set; }

    [JsonPropertyName("closing_balance")]
    public decimal ClosingBalance { get; set; }

    /// <summary>
    /// The PayPal fields are nullable so that a report without them deserializes. The ignored
    /// wrappers below turn absence into 0 or an empty list.
    /// </summary>
    [JsonPropertyName("paypal_total")]
    public decimal? PayPalTotalValue { get; set; }

    [JsonPropertyName("paypal_count")]
    public int? PayPalCountValue { get; set; }

    [JsonPropertyName("paypal_items")]
    public List<PayPalReportLineDto>? PayPalItemsValue { get; set; }

    [JsonIgnore]
    public decimal PayPalTotal => PayPalTotalValue ?? 0;

    [JsonIgnore]
    public int PayPalCount => PayPalCountValue ?? 0;

    /// <summary>
    /// A new empty list is created on every access when the key was missing, so callers should not
    /// rely on reference identity.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<PayPalReportLineDto> PayPalItems =>
        PayPalItemsValue ?? new List<PayPalReportLineDto>();

    [JsonPropertyName("items")]
    public List<CashBookLineDto> Items { get; set; } = new();

    /// <summary>
    /// Rebuilt on every read. Cash lines are sorted first by the raw date string using ordinal
    /// comparison, which is chronological only when both sources use the same fixed-width format.
    /// Ties go to cash lines before PayPal lines (SourceOrder 0 before 1), then to the lower Id.
    /// For example, a PayPal line with Id 2 and a cash line with Id 7 on the same date string come
    /// out cash first.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<CashBookJournalLine> JournalItems =>
        Items
            .Select(CashBookJournalLine.FromCash)
            .Concat(PayPalItems.Select(CashBookJournalLine.FromPayPal))
            .OrderBy(item => item.SortDate, StringComparer.Ordinal)
            .ThenBy(item => item.SourceOrder)
            .ThenBy(item => item.Id)
            .ToArray();

    /// <summary>
    /// Each end is reformatted on its own, so a malformed end shows raw while the other is
    /// reformatted.
    /// </summary>
    public string DateRangeText =>
        FormatDate(FromDate) + " bis " + FormatDate(ToDate);

    public string OpeningBalanceText => $"{OpeningBalance:N2} €";

    public string OpeningAdjustmentText => $"{OpeningAdjustment:N2} €";

    public string IncomeTotalText => $"{IncomeTotal:N2} €";

    public string ExpenseTotalText => $"{ExpenseTotal:N2} €";

    public string ClosingBalanceText => $"{ClosingBalance:N2} €";

    public string PayPalTotalText => $"{PayPalTotal:N2} €";

    /// <summary>
    /// Only an exact yyyy-MM-dd string, parsed with the invariant culture, is rewritten as
    /// dd.MM.yyyy. Anything else, such as a value with a time part or an empty string, is returned
    /// unchanged.
    /// </summary>
    private static string FormatDate(string value)
    {
        return DateTime.TryParseExact(
            value,
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var date)

            ? date.ToString("dd.MM.yyyy")
            : value;
    }
}

/// <summary>
/// One printable journal row built from either source. Cash rows set BarAmount and BarBalance;
/// PayPal rows set only PayPalAmount, so their balance column shows "–".
/// </summary>
public sealed class CashBookJournalLine
{
    public long Id { get; init; }

    public string SortDate { get; init; } = string.Empty;

    public int SourceOrder { get; init; }

    public string DateText { get; init; } = string.Empty;

    public long? PaymentId { get; init; }

    public string EntryType { get; init; } = string.Empty;

    public string Member { get; init; } = "–";

    public string Articles { get; init; } = "–";

    public string Details { get; init; } = "–";

    public decimal? BarAmount { get; init; }

    public decimal? PayPalAmount { get; init; }

    public decimal? BarBalance { get; init; }

    /// <summary>
    /// BarAmount wins whenever it is non-null. FromCash always sets it, so a cash row with amount 0
    /// yields 0 and never falls through to PayPalAmount.
    /// </summary>
    public decimal EffectiveAmount => BarAmount ?? PayPalAmount ?? 0;

    /// <summary>
    /// The sign picks the column marker: positive gives "H", negative gives "S", and zero gives
    /// "–". For example, an EffectiveAmount of -12.50 yields "S".
    /// </summary>
    public string HabenSoll
    {
        get
        {
            if (EffectiveAmount > 0)
            {
                return "H";
            }

            return EffectiveAmount < 0 ? "S" : "–";
        }
    }

    /// <summary>
    /// Shows the absolute value, because the direction is carried by HabenSoll. A zero amount is
    /// shown as "–", like a missing one.
    /// </summary>
    public string BarText =>
        BarAmount is null or 0
            ? "–"
            : $"{Math.Abs(BarAmount.Value):N2} €";

    public string PayPalText =>
        PayPalAmount is null or 0
            ? "–"
            : $"{Math.Abs(PayPalAmount.Value):N2} €";

    /// <summary>
    /// Unlike the amount columns, the balance keeps its sign, and only null becomes "–", so a zero
    /// balance prints as "0,00 €" in a German culture.
    /// </summary>
    public string BarBalanceText =>
        BarBalance is null
            ? "–"
            : $"{BarBalance.Value:N2} €";

    /// <summary>
    /// Details joins up to four parts with " · ", skipping any that are blank. The parts are
    /// ReferenceText (or Description when it is blank), Notes, "Kategorie: …" and "Empfänger: …".
    /// The display values are compared with "–" to drop empty ones. For example, a blank reference,
    /// Description "A", no notes and category "B" give "A · Kategorie: B".
    /// </summary>
    public static CashBookJournalLine FromCash(CashBookLineDto item)
    {
        return new CashBookJournalLine
        {
            Id = item.Id,
            SortDate = item.TransactionDate,
            SourceOrder = 0,
            PaymentId = item.PaymentId,
            DateText = item.DateText,
            EntryType = item.TypeLabel,
            Member = item.MemberDisplay,
            Articles = item.SaleItemsDisplay,
            Details = string.Join(
                " · ",
                new[]
                {
                    !string.IsNullOrWhiteSpace(item.ReferenceText)
                        ? item.ReferenceText
                        : item.Description,
                    item.Notes,
                    item.CategoryDisplay == "–"
                        ? null
                        : "Kategorie: " + item.CategoryDisplay,
                    item.CounterpartyDisplay == "–"
                        ? null
                        : "Empfänger: " + item.CounterpartyDisplay
                }
                .Where(value => !string.IsNullOrWhiteSpace(value))),
            BarAmount = item.Amount,
            BarBalance = item.RunningBalance
        };
    }

    /// <summary>
    /// The PayPal line's Id serves both as row Id and PaymentId. The amount shown is
    /// EffectiveAmount, not Amount, and no balance is set because PayPal lines do not affect the
    /// cash balance.
    /// </summary>
    public static CashBookJournalLine FromPayPal(PayPalReportLineDto item)
    {
        return new CashBookJournalLine
        {
            Id = item.Id,
            SortDate = item.PaymentDate,
            SourceOrder = 1,
            PaymentId = item.Id,
            DateText = item.DateText,
            EntryType = "PayPal · " + item.StatusText,
            Member = item.MemberDisplay,
            Articles = item.SaleItemsDisplay,
            Details = item.ReferenceDisplay,
            PayPalAmount = item.EffectiveAmount
        };
    }
}

/// <summary>
/// One PayPal payment in the report. Both the gross Amount and the EffectiveAmount are sent, and
/// the journal uses the latter.
/// </summary>
public sealed class PayPalReportLineDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("payment_date")]
    public string PaymentDate { get; set; } = string.Empty;

    [JsonPropertyName("member_name")]
    public string? MemberName { get; set; }

    [JsonPropertyName("sale_items")]
    public string SaleItems { get; set; } = string.Empty;

    [JsonPropertyName("reference_text")]
    public string? ReferenceText { get; set; }

    [JsonPropertyName("external_transaction_id")]
    public string? ExternalTransactionId { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("effective_amount")]
    public decimal EffectiveAmount { get; set; }

    /// <summary>
    /// Parsed with the current culture; an unparseable PaymentDate is shown as it came.
    /// </summary>
    public string DateText =>
        DateTime.TryParse(PaymentDate, out var value)
            ? value.ToString("dd.MM.yyyy")
            : PaymentDate;

    public string MemberDisplay =>
        string.IsNullOrWhiteSpace(MemberName)

            ? "–"

            : MemberName!;

    /// <summary>
    /// Uses a distinct placeholder instead of a plain dash, so PayPal lines with no linked sale
    /// stand out in the Articles column.
    /// </summary>
    public string SaleItemsDisplay =>
        string.IsNullOrWhiteSpace(SaleItems)

            ? "– nicht zugeordnet –"

            : SaleItems;

    public string ReferenceDisplay =>
        string.IsNullOrWhiteSpace(ReferenceText)

            ? "–"

            : ReferenceText!;

    public string TransactionIdDisplay =>
        string.IsNullOrWhiteSpace(ExternalTransactionId)

            ? "–"

            : ExternalTransactionId!;

    /// <summary>
    /// Four known status codes map to labels. Matching is case-sensitive, and any other code passes
    /// through unchanged.
    /// </summary>
    public string StatusText => Status switch
    {
        "Booked" => "Gebucht",
        "Cancelled" => "Storniert",
        "Reversed" => "Rückgebucht",
        "Refunded" => "Erstattet",
        _ => Status
    };

    public string AmountText => $"{Amount:N2} €";
}

/// <summary>
/// One cash book line. Amount is signed, while Income and Expense carry the same movement as
/// separate columns. RunningBalance is the server's balance after this line.
/// </summary>
public sealed class CashBookLineDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("transaction_date")]
    public string TransactionDate { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("type_label")]
    public string TypeLabel { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("income")]
    public decimal Income { get; set; }

    [JsonPropertyName("expense")]
    public decimal Expense { get; set; }

    [JsonPropertyName("running_balance")]
    public decimal RunningBalance { get; set; }

    [JsonPropertyName("reference_text")]
    public string? ReferenceText { get; set; }

    [JsonPropertyName("expense_category")]
    public string? ExpenseCategory { get; set; }

    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; set; }

    [JsonPropertyName("payment_method_label")]
    public string PaymentMethodLabel { get; set; } = "–";

    [JsonPropertyName("counterparty")]
    public string? Counterparty { get; set; }

    [JsonPropertyName("receipt_number")]
    public string? ReceiptNumber { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("created_by_name")]
    public string? CreatedByName { get; set; }

    [JsonPropertyName("payment_id")]
    public long? PaymentId { get; set; }

    [JsonPropertyName("member_name")]
    public string? MemberName { get; set; }

    [JsonPropertyName("sale_items")]
    public string SaleItems { get; set; } = string.Empty;

    /// <summary>
    /// Same current-culture parse as the other DTOs; the raw string is kept when parsing fails.
    /// </summary>
    public string DateText =>
        DateTime.TryParse(TransactionDate, out var value)
            ? value.ToString("dd.MM.yyyy")
            : TransactionDate;

    public string CategoryDisplay =>
        string.IsNullOrWhiteSpace(ExpenseCategory)

            ? "–"

            : ExpenseCategory!;

    public string PaymentMethodDisplay =>
        string.IsNullOrWhiteSpace(PaymentMethodLabel)

            ? "–"

            : PaymentMethodLabel;

    public string CounterpartyDisplay =>
        string.IsNullOrWhiteSpace(Counterparty)

            ? "–"

            : Counterparty!;

    public string ReceiptDisplay =>
        string.IsNullOrWhiteSpace(ReceiptNumber)

            ? "–"

            : ReceiptNumber!;

    public string CreatedByDisplay =>
        string.IsNullOrWhiteSpace(CreatedByName)

            ? "–"

            : CreatedByName!;

    public string MemberDisplay =>
        string.IsNullOrWhiteSpace(MemberName)

            ? "–"

            : MemberName!;

    public string SaleItemsDisplay =>
        string.IsNullOrWhiteSpace(SaleItems)

            ? "–"

            : SaleItems;

    /// <summary>
    /// Appends notes with " · " only when they are non-blank. Description itself is not checked.
    /// </summary>
    public string DescriptionDisplay =>
        string.IsNullOrWhiteSpace(Notes)

            ? Description
            : Description + " · " + Notes;

    /// <summary>
    /// Zero and negative values both show "–", so only a positive income prints an amount;
    /// ExpenseText follows the same rule.
    /// </summary>
    public string IncomeText =>
        Income <= 0
            ? "–"
            : $"{Income:N2} €";

    public string ExpenseText =>
        Expense <= 0
            ? "–"
            : $"{Expense:N2} €";

    public string RunningBalanceText =>
        $"{RunningBalance:N2} €";
}
