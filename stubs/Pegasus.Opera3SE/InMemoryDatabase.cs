// Stand-in for the host's SDK: the in-memory database behind the company and system contexts.
using System;
using System.Linq;

namespace Pegasus.Opera3SE.Data.OperaORM
{
    /// <summary>A database whose tables are the InMemoryDbSet properties of the class that derives from it.</summary>
    public abstract class InMemoryDatabase
    {
        protected InMemoryDatabase()
        {
            foreach (var property in GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(InMemoryDbSet<>)))
            {
                property.SetValue(this, Activator.CreateInstance(property.PropertyType));
            }
        }

        /// <summary>Gives the number of rows added since the last save.</summary>
        public int SaveChanges()
        {
            return GetType().GetProperties().Select(p => p.GetValue(this)).OfType<IInMemorySet>().Sum(s => s.TakeAdded());
        }
    }
}
