/*
 * Turns a PayPal activity export stream into a parse result.
 */
namespace TelraTor.Handkasse.Application.Payments;

public interface IPayPalActivityParser
{
    PayPalParseResult Parse(Stream stream);
}
