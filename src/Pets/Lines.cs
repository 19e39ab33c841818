/*
 * Fixed sets of short capybara lines, one array per mood, with a helper that picks one at random
 * for a speech bubble or message.
 */
using UnityEngine;

namespace Bellero.Pets
{
    internal static class Lines
    {
        /// <summary>
        /// Unity's integer Random.Range excludes its upper bound, so for the six Huff lines it
        /// gives an index from 0 to 5; an empty array would throw.
        /// </summary>
        public static string Pick(string[] lines) { return lines[Random.Range(0, lines.Length)]; }
        public static readonly string[] Huff = { "*huff*", "*snort*", "Hmph.", "*side-eye*", "*grumble grumble*", "*chews loudly*" };
        public static readonly string[] Ignore = { "The capybara ignores you.", "The capybara is busy being a capybara.", "The capybara pretends not to hear you.", "The capybara huffs and looks away." };
        public static readonly string[] Sniff = { "*sniff sniff*", "*sniff*", "*curious squeak*", "*wiggles nose*" };
        public static readonly string[] Angry = { "*ANGRY SQUEAKING*", "*furious chattering*", "*stomps*" };
        public static readonly string[] Happy = { "*happy chirp*", "*purrs like a capybara*", "*contented squeak*" };
    }
}
