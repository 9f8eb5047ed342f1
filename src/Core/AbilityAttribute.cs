/*
 * Marks a MayhemAbility class for AbilityCatalog.Discover. Id and name are required; the cooldown
 * defaults to 5 seconds, the description to empty and Offensive to false.
 */
using System;

namespace Mayhem.Core
{
    /// <summary>
    /// Declares a Mayhem ability. The attributed class must be a concrete
    /// MayhemAbility; it is added as a component to the ability's prefab.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class AbilityAttribute : Attribute
    {
        public string Id { get; }
        public string Name { get; }
        public float Cooldown { get; set; } = 5f;
        public string Description { get; set; } = "";
        public bool Offensive { get; set; }

        public AbilityAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
