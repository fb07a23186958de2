/*
 * Marks a class with the state class it works with. The constructor rejects any type that is
 * neither StateBase nor derived from it with ArgumentException, so a wrong type shows up when the
 * attribute is read by reflection.
 */
using System;

namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class AllowedStateClassTypeAttribute : Attribute
    {
        private readonly Type stateClassType;

        public Type State => this.stateClassType;

        public AllowedStateClassTypeAttribute(Type state)
        {
            if (state.IsSubclassOf(typeof(StateBase)) || state.Equals(typeof(StateBase)))
            {
                this.stateClassType = state;
            }
            else
            {
                throw new ArgumentException("Type must be StateBase or subclass of StateBase");
            }
        }
    }
}
