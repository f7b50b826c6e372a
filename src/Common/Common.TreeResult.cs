/*
 * Holds a value together with the path of string segments leading to it. The path is copied into
 * an array when the result is built.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common;

public class TreeResult<T>
{
  public string[] Path { get; }
  public T Value { get; }
  internal TreeResult(IEnumerable<string> path, T value)
    {
      Path = path.ToArray();
      Value = value;
    }
}
