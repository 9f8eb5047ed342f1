/*
 * Switches shared by the dev self-tests. The test command sets Muted so that unattended runs play
 * no sounds; Fx.Sound reads it first.
 */
namespace Mayhem.Testing
{
    /// <summary>State for unattended test runs.</summary>
    public static class SelfTest
    {
        /// <summary>When true, Fx.Sound plays nothing.</summary>
        public static bool Muted;
    }
}
