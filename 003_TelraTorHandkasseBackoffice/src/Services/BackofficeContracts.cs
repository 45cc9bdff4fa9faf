/*
 * Defines the JSON shapes exchanged with the Handkasse Web-API for members, articles, variants,
 * prices, stock counts, users, sales, payments, imports and backups, using snake_case key names
 * through JsonPropertyName. Response classes add get-only properties that turn raw values into
 * German labels, "N2 €" amounts and "dd.MM.yyyy" dates for display. Deserialization skips those
 * computed properties because they have no setter. Request classes carry an Id marked JsonIgnore,
 * so the id never enters the body. The exception at the top carries an optional HTTP status
 * alongside its message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.Json.Serialization;
namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Exception for failed Web-API calls. It holds the message and, when one was passed in, the HTTP
/// status code.
/// </summary>
public sealed class HandkasseApiException : Exception
{
    /// <summary>
    /// The status code is optional, so an error raised before any response exists can still use
    /// this type.
    /// </summary>
    public HandkasseApiException(string message, HttpStatusCode? statusCode = null)
        : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Null when the constructor got no status, so a handler must check HasValue before comparing
    /// it with a code.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
}


/// <summary>
/// List answers of the Web-API carry their rows under "items".
/// </summary>
public sealed class ListResponse<T>
{
    /// <summary>
    /// A missing "items" key leaves the empty list from the initializer, so callers can iterate
    /// without a null check. An explicit JSON null would replace the list with null.
    /// </summary>
    [JsonPropertyName("items")]
    public List<T> Items { get; set; } = new();
}

/// <summary>
/// A member as read from the API. The fields match MemberEditRequest except for the id and the
/// computed name.
/// </summary>
public sealed class MemberDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("member_number")]
    public string? MemberNumber { get; set; }

    [JsonPropertyName("external_id")]
    public string? ExternalId { get; set; }

    [JsonPropertyName("first_name")]
    public string FirstName { get; set; } = string.Empty;

    [JsonPropertyName("last_name")]
    public string LastName { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("paypal_email")]
    public string? PaypalEmail { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Defaults to false when the key is absent, unlike MemberEditRequest, whose IsActive starts at
    /// true.
    /// </summary>
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    /// <summary>
    /// First and last name joined by a space; a blank part is left out.
    /// </summary>
    public string DisplayName =>
        string.Join(" ", new[] { FirstName, LastName }.Where(value => !string.IsNullOrWhiteSpace(value)));
}

/// <summary>
/// Body for creating or updating a member. The fields match MemberDto minus the computed name.
/// </summary>
public sealed class MemberEditRequest
{
    /// <summary>
    /// Not serialized: the member id travels in the route, zero creates a new member.
    /// </summary>
    [JsonIgnore]
    public long Id { get; set; }

    [JsonPropertyName("member_number")]
    public string? MemberNumber { get; set; }

    [JsonPropertyName("external_id")]
    public string? ExternalId { get; set; }

    [JsonPropertyName("first_name")]
    public string FirstName { get; set; } = string.Empty;

    [JsonPropertyName("last_name")]
    public string LastName { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("paypal_email")]
    public string? PaypalEmail { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Starts at true, so a freshly built request creates an active member unless the flag is
    /// cleared.
    /// </summary>
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Counters from a member import, exactly as the server reports them; this class keeps no relation
/// between them. Errors holds message texts, not a count.
/// </summary>
public sealed class MemberImportResultDto
{
    [JsonPropertyName("inserted")]
    public int Inserted { get; set; }

    [JsonPropertyName("updated")]
    public int Updated { get; set; }

    [JsonPropertyName("matched_by_email")]
    public int MatchedByEmail { get; set; }

    [JsonPropertyName("auto_numbered")]
    public int AutoNumbered { get; set; }

    [JsonPropertyName("skipped")]
    public int Skipped { get; set; }

    [JsonPropertyName("errors")]
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// A set of member records that the server grouped under one display name and email.
/// </summary>
public sealed class MemberDuplicateGroupDto
{
    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    /// <summary>
    /// Each entry carries the usage counts needed to choose which record to keep.
    /// </summary>
    [JsonPropertyName("members")]
    public List<MemberDuplicateRowDto> Members { get; set; } = new();
}

/// <summary>
/// One record of a duplicate group with the movements that a merge carries over.
/// </summary>
public sealed class MemberDuplicateRowDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("member_number")]
    public string? MemberNumber { get; set; }

    [JsonPropertyName("sale_count")]
    public int SaleCount { get; set; }

    [JsonPropertyName("payment_count")]
    public int PaymentCount { get; set; }

    [JsonPropertyName("donation_count")]
    public int DonationCount { get; set; }
}

/// <summary>
/// Names the record that survives a merge and the records folded into it. This class performs no
/// checks, for example against an empty list or KeepId appearing among DuplicateIds.
/// </summary>
public sealed class MemberMergeRequest
{
    [JsonPropertyName("keep_id")]
    public long KeepId { get; set; }

    [JsonPropertyName("duplicate_ids")]
    public List<long> DuplicateIds { get; set; } = new();
}


/// <summary>
/// Outcome of a merge. KeptMember stays null when the answer lacks "kept_member".
/// </summary>
public sealed class MemberMergeResultDto
{
    [JsonPropertyName("kept_member")]
    public MemberDto? KeptMember { get; set; }

    [JsonPropertyName("merged_count")]
    public int MergedCount { get; set; }

    /// <summary>
    /// The ids actually merged. Callers can compare these with the ids they requested.
    /// </summary>
    [JsonPropertyName("merged_ids")]
    public List<long> MergedIds { get; set; } = new();
}

/// <summary>
/// List row of an article, without variants.
/// </summary>
public sealed class ArticleSummaryDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("article_number")]
    public string? ArticleNumber { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "Medium" when the key is absent, so PriorityText then shows "Mittel".
    /// </summary>
    [JsonPropertyName("priority")]
    public string Priority { get; set; } = "Medium";

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    /// <summary>
    /// The labels of ArticlesViewModel.ArticlePriorities; an unknown value is shown as sent.
    /// </summary>
    public string PriorityText => Priority switch
    {
        "High" => "Hoch",
        "Medium" => "Mittel",
        "Low" => "Niedrig",
        _ => Priority
    };

    /// <summary>
    /// Maps only the flag; there is no third state.
    /// </summary>
    public string StatusText => IsActive ? "Aktiv" : "Inaktiv";
}

/// <summary>
/// An article together with all its variants, each carrying its own prices and stock.
/// </summary>
public sealed class ArticleDetailDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("article_number")]
    public string? ArticleNumber { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("priority")]
    public string Priority { get; set; } = "Medium";

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    [JsonPropertyName("variants")]
    public List<ArticleVariantDto> Variants { get; set; } = new();
}

/// <summary>
/// Body for creating or updating an article's own fields. Variants are edited through
/// VariantEditRequest.
/// </summary>
public sealed class ArticleEditRequest
{
    /// <summary>
    /// Not serialized: the article id travels in the route, zero creates a new article.
    /// </summary>
    [JsonIgnore]
    public long Id { get; set; }

    [JsonPropertyName("article_number")]
    public string? ArticleNumber { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("priority")]
    public string Priority { get; set; } = "Medium";

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// The first variant with its price, sent only when the article is created.
    /// </summary>
    [JsonPropertyName("initial_variant")]
    public VariantEditRequest? InitialVariant { get; set; }
}

/// <summary>
/// One sellable variant of an article, with stock figures and its price history.
/// </summary>
public sealed class ArticleVariantDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("article_id")]
    public long ArticleId { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    [JsonPropertyName("track_inventory")]
    public bool TrackInventory { get; set; }

    [JsonPropertyName("minimum_stock")]
    public decimal MinimumStock { get; set; }

    [JsonPropertyName("stock")]
    public decimal Stock { get; set; }

    /// <summary>
    /// Null when no price applies, which CurrentPriceText shows as a dash.
    /// </summary>
    [JsonPropertyName("current_price")]
    public decimal? CurrentPrice { get; set; }

    [JsonPropertyName("prices")]
    public List<ArticlePriceDto> Prices { get; set; } = new();

    /// <summary>
    /// The interpolation uses the current culture. Under a German culture 1234.5 becomes "1.234,50
    /// €".
    /// </summary>
    public string CurrentPriceText =>
        CurrentPrice is null
            ? "–"
            : $"{CurrentPrice.Value:N2} €";

    /// <summary>
    /// The "0" format rounds to a whole number, so 12.6 shows as "13". A variant without inventory
    /// tracking shows a dash even when Stock is non-zero.
    /// </summary>
    public string StockText =>
        TrackInventory
            ? Stock.ToString("0", CultureInfo.CurrentCulture)
            : "–";
}


/// <summary>
/// Body for creating or updating a variant. It also serves as ArticleEditRequest.InitialVariant.
/// </summary>
public sealed class VariantEditRequest
{
    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; } = true;

    [JsonPropertyName("track_inventory")]
    public bool TrackInventory { get; set; }

    [JsonPropertyName("minimum_stock")]
    public decimal MinimumStock { get; set; }

    [JsonPropertyName("opening_stock")]
    public decimal OpeningStock { get; set; }

    /// <summary>
    /// Nullable, so a variant can be sent without a starting price.
    /// </summary>
    [JsonPropertyName("initial_price")]
    public decimal? InitialPrice { get; set; }

    /// <summary>
    /// A date string sent as given; nothing here checks its format.
    /// </summary>
    [JsonPropertyName("initial_price_valid_from")]
    public string? InitialPriceValidFrom { get; set; }

    /// <summary>
    /// Kept out of the body like the Id of the other request classes.
    /// </summary>
    [JsonIgnore]
    public long Id { get; set; }
}

/// <summary>
/// One price period of a variant. ValidFrom and ValidTo arrive as date strings.
/// </summary>
public sealed class ArticlePriceDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("unit_price")]
    public decimal UnitPrice { get; set; }

    [JsonPropertyName("valid_from")]
    public string ValidFrom { get; set; } = string.Empty;

    /// <summary>
    /// Null or blank means the price has no end, which ValidToText shows as "offen".
    /// </summary>
    [JsonPropertyName("valid_to")]
    public string? ValidTo { get; set; }

    /// <summary>
    /// Formats with the current culture, as CurrentPriceText does.
    /// </summary>
    public string UnitPriceText => $"{UnitPrice:N2} €";
    public string ValidFromText => FormatIsoDate(ValidFrom);
    public string ValidToText => string.IsNullOrWhiteSpace(ValidTo)
        ? "offen"
        : FormatIsoDate(ValidTo);

    /// <summary>
    /// Only a strict "yyyy-MM-dd" string is reformatted to "dd.MM.yyyy". Any other shape, such as
    /// one with a time part, is returned unchanged, and null becomes an empty string. The output
    /// pattern is fixed, and its dots are written literally.
    /// </summary>
    private static string FormatIsoDate(string? value)
    {
        return DateTime.TryParseExact(
            value,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? parsed.ToString("dd.MM.yyyy")
            : value ?? string.Empty;
    }
}


/// <summary>
/// Body that adds a price to a variant, valid from the given date.
/// </summary>
public sealed class PriceEditRequest
{
    [JsonPropertyName("unit_price")]
    public decimal UnitPrice { get; set; }

    [JsonPropertyName("valid_from")]
    public string ValidFrom { get; set; } = string.Empty;
}

/// <summary>
/// Body for a stock count on a variant.
/// </summary>
public sealed class InventoryCountRequest
{
    [JsonPropertyName("actual_quantity")]
    public decimal ActualQuantity { get; set; }

    [JsonPropertyName("count_date")]
    public string CountDate { get; set; } = string.Empty;

    /// <summary>
    /// The C# name is Note, but the JSON key is "notes".
    /// </summary>
    [JsonPropertyName("notes")]
    public string? Note { get; set; }
}

/// <summary>
/// Server answer to a stock count. DifferenceQuantity is taken as sent and not recomputed from the
/// two quantities here.
/// </summary>
public sealed class InventoryCountResultDto
{
    [JsonPropertyName("count_id")]
    public long CountId { get; set; }

    [JsonPropertyName("expected_quantity")]
    public decimal ExpectedQuantity { get; set; }

    [JsonPropertyName("actual_quantity")]
    public decimal ActualQuantity { get; set; }

    [JsonPropertyName("difference_quantity")]
    public decimal DifferenceQuantity { get; set; }

    /// <summary>
    /// The variant after the count, so its new Stock can replace the shown row.
    /// </summary>
    [JsonPropertyName("variant")]
    public ArticleVariantDto? Variant { get; set; }
}


/// <summary>
/// A login account. It may be linked to a member through MemberId.
/// </summary>
public sealed class UserDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("member_id")]
    public long? MemberId { get; set; }

    /// <summary>
    /// Defaults to an empty string when the key is absent, as do Email and Role.
    /// </summary>
    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    /// <summary>
    /// True for the account the API token belongs to; that account cannot be deleted.
    /// </summary>
    [JsonPropertyName("is_current_api_user")]
    public bool IsCurrentApiUser { get; set; }

    /// <summary>
    /// The last successful sign-in to the web frontend; null when none was recorded.
    /// </summary>
    [JsonPropertyName("last_login_utc")]
    public string? LastLoginUtc { get; set; }

    /// <summary>
    /// Local time such as "05.03.2024 15:30"; "Noch nie" without a recorded sign-in, and an
    /// unparseable value is shown unchanged.
    /// </summary>
    public string LastLoginText =>
        string.IsNullOrWhiteSpace(LastLoginUtc)
            ? "Noch nie"
            : DateTimeOffset.TryParse(LastLoginUtc, out var parsed)
                ? parsed.LocalDateTime.ToString("dd.MM.yyyy HH:mm")
                : LastLoginUtc;

    /// <summary>
    /// The role codes are German already; only "Verkaeufer" gets its umlaut for display.
    /// </summary>
    public string RoleDisplay => Role == "Verkaeufer" ? "Verkäufer" : Role;
}

/// <summary>
/// Body for creating or updating a user.
/// </summary>
public sealed class UserEditRequest
{
    /// <summary>
    /// Not serialized: the user id travels in the route, zero creates a new user.
    /// </summary>
    [JsonIgnore]
    public long Id { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>
    /// Null leaves the account without a member link.
    /// </summary>
    [JsonPropertyName("member_id")]
    public long? MemberId { get; set; }

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    /// <summary>
    /// Null keeps the current password of an existing user.
    /// </summary>
    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// The server confirms the deletion of exactly this id; UsersViewModel checks both.
/// </summary>
public sealed class UserDeleteResultDto
{
    /// <summary>
    /// Both fields must hold for a deletion to count as confirmed.
    /// </summary>
    [JsonPropertyName("deleted")]
    public bool Deleted { get; set; }

    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>
    /// Number of registration requests the server removed together with the user.
    /// </summary>
    [JsonPropertyName("registration_requests_deleted")]
    public int RegistrationRequestsDeleted { get; set; }
}

/// <summary>
/// A sale as listed by the API, with totals and a server-built summary of its items.
/// </summary>
public sealed class SaleDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("sale_number")]
    public string SaleNumber { get; set; } = string.Empty;

    [JsonPropertyName("sale_date")]
    public string SaleDate { get; set; } = string.Empty;

    [JsonPropertyName("member_id")]
    public long? MemberId { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("total_amount")]
    public decimal TotalAmount { get; set; }

    [JsonPropertyName("paid_amount")]
    public decimal PaidAmount { get; set; }

    [JsonPropertyName("open_amount")]
    public decimal OpenAmount { get; set; }

    [JsonPropertyName("member_name")]
    public string? MemberName { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("line_count")]
    public int LineCount { get; set; }

    [JsonPropertyName("item_summary")]
    public string ItemSummary { get; set; } = string.Empty;

    /// <summary>
    /// VariantId and Quantity are nullable, so a sale answer without these keys leaves them null.
    /// </summary>
    [JsonPropertyName("variant_id")]
    public long? VariantId { get; set; }

    [JsonPropertyName("quantity")]
    public decimal? Quantity { get; set; }

    /// <summary>
    /// Present when the server reports on a confirmation mail for this sale.
    /// </summary>
    [JsonPropertyName("mail_delivery")]
    public MailDeliveryDto? MailDelivery { get; set; }

    public string TotalAmountText => $"{TotalAmount:N2} €";
    public string PaidAmountText => $"{PaidAmount:N2} €";
    public string OpenAmountText => $"{OpenAmount:N2} €";

    public string DisplayMemberName =>
        string.IsNullOrWhiteSpace(MemberName)
            ? "–"
            : MemberName;

    /// <summary>
    /// Uses culture-aware DateTime.TryParse, so full timestamps are accepted too. This is looser
    /// than the exact parse in ArticlePriceDto.
    /// </summary>
    public string SaleDateText => FormatDate(SaleDate);

    /// <summary>
    /// An unparseable date sorts as DateTime.MinValue, which places it first in an ascending order.
    /// </summary>
    public DateTime SaleDateSort =>
        DateTime.TryParse(SaleDate, out var saleDate)
            ? saleDate
            : DateTime.MinValue;

    /// <summary>
    /// Cancelled wins over the amounts, so a cancelled sale with money still open shows
    /// "Storniert". The 0.004 margins absorb rounding: an open amount of 0.003 counts as paid. With
    /// an open amount of 5, a paid amount of 0.004 still yields "Offen", while 0.01 yields
    /// "Teilbezahlt". Any status other than "Cancelled" is judged by the amounts alone.
    /// </summary>
    public string StatusText =>
        Status == "Cancelled"
            ? "Storniert"
            : OpenAmount <= 0.004m
                ? "Bezahlt"
                : PaidAmount > 0.004m
                    ? "Teilbezahlt"
                    : "Offen";

    /// <summary>
    /// Falls back to the raw string, so an unreadable date is still shown rather than lost.
    /// </summary>
    private static string FormatDate(string value)
    {
        return DateTime.TryParse(value, out var parsed)
            ? parsed.ToString("dd.MM.yyyy")
            : value;
    }
}

/// <summary>
/// Body that books one variant in one quantity, optionally for a member.
/// </summary>
public sealed class SaleCreateRequest
{
    [JsonPropertyName("member_id")]
    public long? MemberId { get; set; }

    [JsonPropertyName("variant_id")]
    public long VariantId { get; set; }

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// "yyyy-MM-dd"; the price valid on this date is charged.
    /// </summary>
    [JsonPropertyName("sale_date")]
    public string? SaleDate { get; set; }

    /// <summary>
    /// Free text that is sent as given.
    /// </summary>
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>
/// A payment as listed by the API, with the sale numbers and items it was allocated to.
/// </summary>
public sealed class PaymentDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("payment_date")]
    public string PaymentDate { get; set; } = string.Empty;

    [JsonPropertyName("member_id")]
    public long? MemberId { get; set; }

    [JsonPropertyName("method")]
    public string Method { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("external_transaction_id")]
    public string? ExternalTransactionId { get; set; }

    [JsonPropertyName("reference_text")]
    public string? ReferenceText { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("member_name")]
    public string? MemberName { get; set; }

    [JsonPropertyName("sale_numbers")]
    public string SaleNumbers { get; set; } = string.Empty;

    [JsonPropertyName("sale_items")]
    public string SaleItems { get; set; } = string.Empty;

    [JsonPropertyName("sale_id")]
    public long? SaleId { get; set; }

    /// <summary>
    /// How many sale allocations the payment has, as reported by the server.
    /// </summary>
    [JsonPropertyName("allocation_count")]
    public int AllocationCount { get; set; }

    [JsonPropertyName("mail_delivery")]
    public MailDeliveryDto? MailDelivery { get; set; }

    public string AmountText => $"{Amount:N2} €";

    public string DisplayMemberName =>
        string.IsNullOrWhiteSpace(MemberName)
            ? "–"
            : MemberName;

    public string DisplaySaleNumbers =>
        string.IsNullOrWhiteSpace(SaleNumbers)
            ? "–"
            : SaleNumbers;

    public string DisplaySaleItems =>
        string.IsNullOrWhiteSpace(SaleItems)
            ? "–"
            : SaleItems;

    /// <summary>
    /// The null-forgiving operator is reached only after the blank check has ruled out null.
    /// </summary>
    public string NotesDisplay =>
        string.IsNullOrWhiteSpace(Notes)
            ? "–"
            : Notes!;

    /// <summary>
    /// Parsed the same way as the sale date in SaleDto, with the raw string as fallback.
    /// </summary>
    public string PaymentDateText =>
        DateTime.TryParse(PaymentDate, out var parsed)
            ? parsed.ToString("dd.MM.yyyy")
            : PaymentDate;

    /// <summary>
    /// Unparseable dates sort first, as in SaleDto.SaleDateSort.
    /// </summary>
    public DateTime PaymentDateSort =>
        DateTime.TryParse(PaymentDate, out var parsed)
            ? parsed
            : DateTime.MinValue;

    public string MethodText => GetMethodText(Method);

    /// <summary>
    /// Static and internal, so other code in the assembly can label a method code without a
    /// PaymentDto. An unknown code is returned unchanged.
    /// </summary>
    internal static string GetMethodText(string method) => method switch
    {
        "Cash" => "Bar",
        "BankTransfer" => "Überweisung",
        "PayPal" => "PayPal",
        "Card" => "Karte",
        "Other" => "Sonstige",
        _ => method
    };

    /// <summary>
    /// "Booked" and "Completed" both display as "Gebucht", so the label alone cannot tell them
    /// apart. Unknown statuses are shown as sent.
    /// </summary>
    public string StatusText => Status switch
    {
        "Pending" => "Offen",
        "Booked" => "Gebucht",
        "Completed" => "Gebucht",
        "Cancelled" => "Storniert",
        "Reversed" => "Rückgebucht",
        "Refunded" => "Erstattet",
        _ => Status
    };
}

/// <summary>
/// Body for recording a payment.
/// </summary>
public sealed class PaymentCreateRequest
{
    /// <summary>
    /// The sale the payment is allocated to; null leaves it a free payment.
    /// </summary>
    [JsonPropertyName("sale_id")]
    public long? SaleId { get; set; }

    [JsonPropertyName("member_id")]
    public long? MemberId { get; set; }

    /// <summary>
    /// The amount is sent as entered; this class applies no sign or range check.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    [JsonPropertyName("payment_date")]
    public string? PaymentDate { get; set; }

    /// <summary>
    /// One of the codes that PaymentDto.GetMethodText labels; the value is not checked here.
    /// </summary>
    [JsonPropertyName("method")]
    public string Method { get; set; } = string.Empty;

    [JsonPropertyName("external_transaction_id")]
    public string? ExternalTransactionId { get; set; }

    [JsonPropertyName("reference_text")]
    public string? ReferenceText { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>
/// Outcome of a confirmation or reminder mail. Status "disabled" means mail is switched off, which
/// the callers do not report as a failure.
/// </summary>
public sealed class MailDeliveryDto
{
    /// <summary>
    /// Sent and Status are separate fields. A mail that was not sent can therefore still carry a
    /// status that callers do not treat as an error.
    /// </summary>
    [JsonPropertyName("sent")]
    public bool Sent { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Key figures for the start page. Amounts are decimals and counts are ints, and this class builds
/// no display text for them.
/// </summary>
public sealed class DashboardDto
{
    [JsonPropertyName("open_sales_amount")]
    public decimal OpenSalesAmount { get; set; }

    [JsonPropertyName("open_sales_count")]
    public int OpenSalesCount { get; set; }

    [JsonPropertyName("payments_month_amount")]
    public decimal PaymentsMonthAmount { get; set; }

    [JsonPropertyName("payments_month_count")]
    public int PaymentsMonthCount { get; set; }

    [JsonPropertyName("member_count")]
    public int MemberCount { get; set; }

    [JsonPropertyName("article_count")]
    public int ArticleCount { get; set; }
}

/// <summary>
/// Summary of a CSV import. Unlike MemberImportResultDto, "errors" here is a count, and the
/// messages arrive in Details.
/// </summary>
public sealed class CsvImportResultDto
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("created")]
    public int Created { get; set; }

    [JsonPropertyName("updated")]
    public int Updated { get; set; }

    [JsonPropertyName("skipped")]
    public int Skipped { get; set; }

    [JsonPropertyName("errors")]
    public int Errors { get; set; }

    /// <summary>
    /// One line per row that was skipped or failed.
    /// </summary>
    [JsonPropertyName("details")]
    public List<string> Details { get; set; } = new();
}

/// <summary>
/// Server answer after a backup has been restored, with the number of tables and rows written back.
/// </summary>
public sealed class BackupRestoreResponseDto
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("restored_tables")]
    public int RestoredTables { get; set; }

    [JsonPropertyName("restored_rows")]
    public int RestoredRows { get; set; }
}
