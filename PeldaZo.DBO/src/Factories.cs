using System;
using System.Collections.Generic;

namespace PeldaZo.DBO
{
    /// <summary>
    /// A factory of data objects that can be registered with the Repository.
    /// </summary>
    public interface IDBOFactory
    {
    }

    /// <summary>
    /// Names the factory that creates the objects of an interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class FactoryAttribute : Attribute
    {
        public Type FactoryType { get; set; }
    }

    /// <summary>
    /// Thrown when the Repository holds no factory of the needed type.
    /// </summary>
    public class FactoryNotConfiguredException : Exception
    {
        public FactoryNotConfiguredException(string message, Type factoryType)
            : base(message)
        {
            this.FactoryType = factoryType;
        }

        public Type FactoryType { get; private set; }
    }
}

namespace PeldaZo.DBO.Factories
{
    /// <summary>
    /// The registered factories, looked up by the (base) type a caller needs.
    /// </summary>
    public static class Repository
    {
        private static readonly List<IDBOFactory> _factories = new List<IDBOFactory>();

        public static void RegisterFactory(IDBOFactory factory)
        {
            lock (_factories)
            {
                _factories.Remove(factory);
                _factories.Add(factory);
            }
        }

        /// <summary>
        /// Returns the latest registered factory that is a factoryType, or null when none is.
        /// </summary>
        public static IDBOFactory GetFactory(Type factoryType)
        {
            lock (_factories)
            {
                for (int i = _factories.Count - 1; i >= 0; i--)
                {
                    if (factoryType.IsInstanceOfType(_factories[i]))
                        return _factories[i];
                }
            }
            return null;
        }
    }
}
