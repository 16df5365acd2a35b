/*
 * Marks an AgentFactory subclass with the name it is registered under when the factory scan finds
 * it; the attribute can only be applied to classes.
 */
namespace AIGame.Core
{
    using System;
    
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterFactoryAttribute : Attribute
    {
        public string FactoryName { get; }
        
        public RegisterFactoryAttribute(string factoryName)
        {
            FactoryName = factoryName;
        }
    }
}
