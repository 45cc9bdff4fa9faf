/*
 * Checks the rules of the domain entities: how a sale's total, item texts and status follow from
 * its items and payments, how far a price's validity window reaches, and how a member's display
 * name is joined. Every test builds its entities inline; SaleOfTen gives the sale tests a common
 * total of 10.
 */
using TelraTor.Handkasse.Domain.Entities;
using TelraTor.Handkasse.Domain.Enums;
using Xunit;

namespace TelraTor.Handkasse.Tests.Domain;

public sealed class SaleTests
{
    /// <summary>
    /// 2 × 2.50 + 1 × 5 = 10; only the second variant has a name, so both description forms appear.
    /// </summary>
    private static Sale SaleOfTen()
    {
        var sale = new Sale();
        sale.AddItem(new ArticleVariant { Article = new Article { Name = "Cola" } }, 2, 2.50m);
        sale.AddItem(new ArticleVariant { Article = new Article { Name = "Trikot" }, Name = "XL" }, 1, 5m);
        return sale;
    }

    [Fact]
    public void Sale_is_built_from_its_items()
    {
        var sale = SaleOfTen();

        Assert.Equal(10m, sale.TotalAmount);
        // Without a variant name the description is just the article name; with one it is the
        // article name, an en dash and the variant name.
        Assert.Equal(new[] { "Cola", "Trikot – XL" }, sale.Items.Select(item => item.DescriptionSnapshot));
        Assert.Equal(new[] { 5m, 5m }, sale.Items.Select(item => item.LineTotal));
        Assert.All(sale.Items, item => Assert.Equal(sale.Id, item.SaleId));
        Assert.Equal(SaleStatus.Open, sale.Status);
        // A quantity or unit price of zero throws even for an empty variant.
        Assert.Throws<ArgumentOutOfRangeException>(() => sale.AddItem(new ArticleVariant(), 0, 1m));
        Assert.Throws<ArgumentOutOfRangeException>(() => sale.AddItem(new ArticleVariant(), 1, 0m));
    }

    [Fact]
    public void Payments_move_the_status_and_stay_within_zero_and_the_total()
    {
        var sale = SaleOfTen();

        // Trace: paying 4 leaves 6 open; 6 more makes it Paid; another 5 keeps PaidAmount capped
        // at 10; removing 3 gives 7; removing 20 floors it at 0 with 10 open.
        sale.ApplyPayment(4m);
        Assert.Equal((4m, 6m, SaleStatus.PartiallyPaid), (sale.PaidAmount, sale.OpenAmount, sale.Status));

        sale.ApplyPayment(6m);
        Assert.Equal((10m, 0m, SaleStatus.Paid), (sale.PaidAmount, sale.OpenAmount, sale.Status));

        sale.ApplyPayment(5m);
        Assert.Equal((10m, SaleStatus.Paid), (sale.PaidAmount, sale.Status));

        sale.RemovePayment(3m);
        Assert.Equal((7m, SaleStatus.PartiallyPaid), (sale.PaidAmount, sale.Status));

        sale.RemovePayment(20m);
        Assert.Equal((0m, 10m, SaleStatus.Open), (sale.PaidAmount, sale.OpenAmount, sale.Status));
        Assert.Throws<ArgumentOutOfRangeException>(() => sale.ApplyPayment(0m));
    }

    [Fact]
    public void Only_an_unpaid_sale_is_cancelled_and_then_takes_no_payment()
    {
        var paid = SaleOfTen();
        paid.ApplyPayment(1m);
        // A refused cancel leaves the partially paid status unchanged.
        Assert.Throws<InvalidOperationException>(paid.Cancel);
        Assert.Equal(SaleStatus.PartiallyPaid, paid.Status);

        var open = SaleOfTen();
        open.Cancel();
        Assert.Equal(SaleStatus.Cancelled, open.Status);
        // Once cancelled, a sale takes no further payment.
        Assert.Throws<InvalidOperationException>(() => open.ApplyPayment(1m));
    }
}

public sealed class PriceAndMemberTests
{
    [Fact]
    public void Price_window_includes_its_start_and_excludes_its_end()
    {
        var start = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        var price = new ArticlePrice { ValidFromUtc = start, ValidToUtc = start.AddDays(1) };

        Assert.True(price.IsValidAt(start));
        // The window is half-open: one tick before the start and the end instant itself both fall
        // outside.
        Assert.False(price.IsValidAt(start.AddTicks(-1)));
        Assert.False(price.IsValidAt(start.AddDays(1)));
        // Without ValidToUtc the price has no end.
        Assert.True(new ArticlePrice { ValidFromUtc = start }.IsValidAt(start.AddYears(10)));
    }

    [Fact]
    public void Display_name_joins_the_names_that_are_not_blank()
    {
        Assert.Equal("Anna Meier", new Member { FirstName = "Anna", LastName = "Meier" }.DisplayName);
        // A last name that is only whitespace is dropped, leaving no trailing space.
        Assert.Equal("Anna", new Member { FirstName = "Anna", LastName = " " }.DisplayName);
    }
}
