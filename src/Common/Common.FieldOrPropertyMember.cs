/*
 * Wraps a field or a property behind one abstract interface for reading, writing and inspecting
 * it. Two wrappers are equal when they wrap the same MemberInfo, and the hash code comes from that
 * MemberInfo, so equality and hashing agree.
 */
namespace Common;

using System;
using System.Linq.Expressions;
using System.Reflection;

public abstract class FieldOrPropertyMember
{
  public abstract string Name { get; }
  public abstract Type Type { get; }
  public abstract Type DeclaringType { get; }
  public abstract MemberInfo Info { get; }
  public abstract bool IsPublic { get; }
  public abstract bool IsStatic { get; }
  public abstract bool IsReadOnly { get; }
  public abstract object? GetValue(object? o);
  public abstract void SetValue(object? o, object? value);
  public override bool Equals(object? argument) =>
    argument is FieldOrPropertyMember other && this.Info == other.Info;
  public override int GetHashCode() => this.Info.GetHashCode();
  protected FieldOrPropertyMember() { }
}
