/*
 * Resolver context with child contexts. It counts as completed only when its own part and every
 * child in Items are complete. On completion it merges the children's errors and its own into a
 * single Error.
 */
using System.Collections.Generic;
using System.Linq;
using Common;

namespace BRIVOTEC.Network.Services.Resolver.Abstract
{
  internal abstract class ResolverContainerContext : ResolverContext
  {
    public List<ResolverContext> Items { get; }

    protected ResolverContainerContext(ResolverContext parent) : base(parent)
    {
      Items = new List<ResolverContext>();
    }

    public virtual void AddChildContext(ResolverContext other)
    {
      Items.Add(other);
      CheckCompleted();
    }

    protected override bool CheckCompleted() => base.CheckCompleted() && Items.All(e => e.IsCompleted);

    protected override void OnContextCompleted()
    {
      base.OnContextCompleted();

      // Combine any inner errors.
      Error = Items.Select(e => e.Error).Append(Error).OfType<System.Exception>().CombineToOne();
    }
  }
}
