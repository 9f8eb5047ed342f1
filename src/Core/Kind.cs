/*
 * The kinds of simulated object that World tells apart. They are flags, so a query can ask for
 * several at once; Loose names the free-moving things a spell may catch or steer. Stats keys use
 * the single names, such as "echo.hit.Player".
 */
using System;

namespace Mayhem.Core
{
    /// <summary>What a Thing is, or, combined, which things a World query wants.</summary>
    [Flags]
    public enum Kind
    {
        Player = 1,
        ModEntity = 2,
        Projectile = 4,
        Boulder = 8,
        Affector = 16,
        Platform = 32,
        /// <summary>Mod entities, projectiles and rocks: anything loose enough to grab.</summary>
        Loose = ModEntity | Projectile | Boulder
    }
}
