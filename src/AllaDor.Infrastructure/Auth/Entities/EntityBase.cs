/*
 * Base class supplying the long Id key that all these entities inherit.
 */
namespace AllaDor.Infrastructure.Auth.Entities;

public abstract class EntityBase
{
    public long Id { get; set; }
}
