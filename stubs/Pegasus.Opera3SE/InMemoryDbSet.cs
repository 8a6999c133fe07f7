// Stand-in for the host's SDK: an in-memory table in place of the host's database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace Pegasus.Opera3SE.Data.OperaORM
{
    /// <summary>A set that counts the rows added since the last save.</summary>
    public interface IInMemorySet
    {
        int TakeAdded();
    }

    /// <summary>An EF6 set over one in-memory collection: Local is that collection and queries run LINQ over it.</summary>
    public class InMemoryDbSet<T> : DbSet<T>, IQueryable<T>, IInMemorySet where T : class
    {
        private readonly ObservableCollection<T> _rows = new ObservableCollection<T>();
        private readonly IQueryable<T> _query;
        private int _added;

        public InMemoryDbSet()
        {
            _query = _rows.AsQueryable();
        }

        public int TakeAdded()
        {
            int added = _added;
            _added = 0;
            return added;
        }

        public override ObservableCollection<T> Local => _rows;

        public override T Add(T entity)
        {
            _rows.Add(entity);
            _added++;
            return entity;
        }

        Type IQueryable.ElementType => typeof(T);

        Expression IQueryable.Expression => _query.Expression;

        IQueryProvider IQueryable.Provider => _query.Provider;

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _rows.GetEnumerator();
    }
}
