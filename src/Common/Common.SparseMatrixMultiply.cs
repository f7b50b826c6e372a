/*
 * Multiplies two SparseMatrix values for any element type, using the add and multiply delegates
 * given to the constructor in place of arithmetic operators. Multiply builds each result cell from
 * a left row and a right column, which Zip folds into one sum.
 */
using System;
using System.Collections.Generic;

namespace Common;

public class SparseMatrixMultiply<E>
{
  public SparseMatrixMultiply(Func<E,E,E> add, Func<E,E,E> multiply)
    {
      _add = add;
      _multiply = multiply;
    }

  public SparseMatrix<E> Multiply(SparseMatrix<E> l, SparseMatrix<E> r)
    {
      var result = new SparseMatrix<E>(l.RowCount, r.ColumnCount);
      for (var row = 0; row < l.RowCount; row++)
        {
          for (var column = 0; column < r.ColumnCount; column++)
            {
              result.Set(row, column, Zip(l.GetRow(row), r.GetColumn(column)));
            }
        }
      return result;
    }

  private E Zip(IEnumerable<E> l, IEnumerable<E> r)
    {
      E result;
      IEnumerator<E> el = l.GetEnumerator();
      var er = r.GetEnumerator();
      result = default(E);
      // Pairing stops at the shorter sequence, so extra elements in a longer row or column are
      // left out of the sum.
      while (el.MoveNext() && er.MoveNext())
        {
          result = _add(result, _multiply(el.Current, er.Current));
        }
      return result;
    }

  private readonly Func<E,E,E> _add;
  private readonly Func<E,E,E> _multiply;
}
