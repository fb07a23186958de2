// Stand-in for the maker's Dalsalix.Zalvalor.Infrastructure.Interception library: type mappings a module offers for registration.
using System;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Infrastructure.Interception
{
    public interface IDependencyMapping
    {
        IList<TypeMap> GetTypesToRegister();
    }

    public enum ObjectLifeStyle
    {
        PerThread
    }

    public class TypeMap
    {
        public TypeMap(Type from, Type to, ObjectLifeStyle lifeStyle)
        {
            From = from;
            To = to;
            LifeStyle = lifeStyle;
        }

        public Type From { get; }
        public Type To { get; }
        public ObjectLifeStyle LifeStyle { get; }
    }
}
