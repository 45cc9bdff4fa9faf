/*
 * Root base type that gives each instance a new random Guid id when it is constructed.
 */
namespace TelraTor.Handkasse.Domain.Common;

public abstract class Entity
{
    public Guid Id { get; set; } = Guid.NewGuid();
}
