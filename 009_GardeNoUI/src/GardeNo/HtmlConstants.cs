/*
 * Builds fixed string tables once and answers lookups against them: flat lists of element names,
 * lists of permitted children keyed by parent, and a table mapping entity names to single
 * characters. The static constructor fills every table before any static member can run, and no
 * member of the class modifies them afterwards, so every accessor only reads. Most Is* methods are
 * a plain membership test on one list; IsLowerCaseElement and IsParentElement lowercase their
 * argument first, while the others compare the string exactly as given. CanContain combines a
 * per-parent child list with the container list, and GetEntityChar turns an entity name into its
 * char, or '\0' when the name is unknown.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Media.Effects;

namespace GardeNo
{
    /// <summary>
    /// Contient l'ensemble des constantes de l'application
    /// </summary>
    internal sealed class HtmlConstants
    {

        #region Variables privées
        /// <summary>
        /// Each list is searched with ArrayList.Contains, which compares with string equality
        /// (ordinal, case-sensitive) and scans from the start, so a lookup costs time proportional
        /// to the list length; this one holds 29 keys.
        /// </summary>
        private static ArrayList knownElements;
        /// <summary>
        /// 33 keys; CanContain reads this list through IsContainerElement for its first three
        /// branches and for the branch that has no child list.
        /// </summary>
        private static ArrayList containerElements;
        private static ArrayList specialElements;
        private static ArrayList lowerCaseElements;
        /// <summary>
        /// Holds 14 keys, which is more parents than CanContain has branches for.
        /// </summary>
        private static ArrayList parentElements;
        /// <summary>
        /// Each allowedChildrenN list is read by exactly one branch of CanContain. The number in
        /// the name does not follow the branch order there: allowedChildren10 is tested before
        /// allowedChildren6 and allowedChildren9.
        /// </summary>
        private static ArrayList allowedChildren1;
        private static ArrayList allowedChildren2;
        private static ArrayList allowedChildren3;
        private static ArrayList allowedChildren4;
        private static ArrayList allowedChildren5;
        private static ArrayList allowedChildren6;
        private static ArrayList allowedChildren7;
        private static ArrayList allowedChildren8;
        private static ArrayList allowedChildren9;
        private static ArrayList allowedChildren10;
        /// <summary>
        /// Keys are entity names and values are boxed chars. Unlike the lists, lookups here hash
        /// the key instead of scanning.
        /// </summary>
        private static Hashtable entities;
        #endregion Fin variables privées

        /// <summary>
        /// Runs exactly once, before the first use of any static member, and the runtime makes
        /// concurrent first callers wait until it finishes. If any Init method throws, every later
        /// access to the type raises TypeInitializationException. No Init method reads another's
        /// table, so their order does not matter; the only requirement is that all of them run
        /// before the lookups.
        /// </summary>
        static HtmlConstants() {
            

            #region Initialisation des arrays
            InitKnownElements();
            InitContainerElements();
            InitSpecialElements();
            InitLowerCaseElements();
            InitParentElements();
            InitAllowedChildren();
            #endregion fin d'initialisation des arrays

            #region Initialisation de la table de conversion
            InitEntities();
            #endregion  fin Initialisation de la table de conversion

        }

        #region Méthodes d'accès statiques aux arrays
        /// <summary>
        /// Lowercases the argument with the current culture before the exact-match test, so 'Ab'
        /// and 'ab' give the same answer, provided the stored key is itself lowercase. Culture
        /// matters: under a Turkish culture, 'I' lowers to a dotless i and will not match an ASCII
        /// key. A null argument throws NullReferenceException from ToLower.
        /// </summary>
        internal static bool IsLowerCaseElement(string d) {
            if (lowerCaseElements.Contains(d.ToLower()))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Case-sensitive. Unlike IsLowerCaseElement and IsParentElement, the argument is not
        /// lowercased, so callers must pass the stored spelling exactly. A null argument does not
        /// throw, because ArrayList.Contains accepts null.
        /// </summary>
        internal static bool IsContainerElement(string d) {
            if (containerElements.Contains(d))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Follows the same exact-match rule over the 29 known keys. Two of these keys are also
        /// written as entity names in InitEntities, so the same string can pass both IsKnownElement
        /// and IsEntity.
        /// </summary>
        internal static bool IsKnownElement(string d) {
            if (knownElements.Contains(d))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Exact-match test over 18 keys, none of which is in containerElements. -1207244773 and
        /// -1207244786 are shared with lowerCaseElements, and -1207244063 is also the first parent
        /// tested in CanContain.
        /// </summary>
        internal static bool IsSpecialElement(string d) {
            if (specialElements.Contains(d))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Lowercases like IsLowerCaseElement, whereas CanContain compares its parent with ==. When
        /// the stored key is lowercase, a mixed-case name therefore gets true here but reaches no
        /// branch in CanContain, which returns false for it.
        /// </summary>
        internal static bool IsParentElement(string d) {
            if (parentElements.Contains(d.ToLower()))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Decides whether child e may sit under parent d by comparing d with one key per branch,
        /// so the first branch that matches decides and the later ones are never reached. There are
        /// three kinds of branch: list membership plus the container check, list membership alone,
        /// and the container check alone. Each comparison calls o.fn again, so a parent that
        /// matches late costs up to eleven calls.
        /// </summary>
        internal static bool CanContain(string d, string e) {

            // The child must be in allowedChildren1 and also in containerElements. Example: e with
            // key -1207244273 passes both tests and returns true. e with the parent's own key
            // -1207244063 is in the list but not in containerElements, so it returns false.
            if (d == o.fn(-1207244063)) {
                if (allowedChildren1.Contains(e))
                    return HtmlConstants.IsContainerElement(e);
                else
                    return false;
            }

            // For this branch and the next, both permitted keys (-1207244080, -1207244087) are
            // also in containerElements, so the extra IsContainerElement check gives the same
            // answer as list membership alone. allowedChildren2 and allowedChildren3 hold
            // identical keys.
            if (d == o.fn(-1207244080)) {
                if (allowedChildren2.Contains(e))
                    return HtmlConstants.IsContainerElement(e);
                else
                    return false;
            }

            if (d == o.fn(-1207244087)) {
                if (allowedChildren3.Contains(e))
                    return HtmlConstants.IsContainerElement(e);
                else
                    return false;
            }

            // Only the parent's own key is permitted here, and no container check is applied.
            if (d == o.fn(-1207244094)) {
                if (allowedChildren4.Contains(e))
                    return true;
                else
                    return false;
            }

            // This branch has no child list: any key in containerElements is accepted. For
            // example, -1207244237 returns true, while -1207244174, which is only in
            // knownElements, returns false.
            if (d == o.fn(-1207244229))
                return HtmlConstants.IsContainerElement(e);

            // Parent -1207244237 accepts its own key plus -1207244261 and -1207244249.
            if (d == o.fn(-1207244237)) {
                if (allowedChildren5.Contains(e))
                    return true;
                else
                    return false;
            }

            // Parent -1207244249 accepts -1207244237 and -1207244261 but not its own key.
            if (d == o.fn(-1207244249)) {
                if (allowedChildren7.Contains(e))
                    return true;
                else
                    return false;
            }

            // Parent -1207244261 accepts -1207244237 and -1207244249, and likewise not its own
            // key.
            if (d == o.fn(-1207244261)) {
                if (allowedChildren8.Contains(e))
                    return true;
                else
                    return false;
            }

            // Parent -1207244273 uses allowedChildren10, which includes the parent's own key along
            // with -1207244261, -1207244249 and -1207244237.
            if (d == o.fn(-1207244273)) {
                if (allowedChildren10.Contains(e))
                    return true;
                else
                    return false;
            }

            // allowedChildren6 and allowedChildren9 (used in the next branch) hold the same six
            // keys, so these two parents accept exactly the same children, including each other
            // and themselves.
            if (d == o.fn(-1207244288)) {
                if (allowedChildren6.Contains(e))
                    return true;
                else
                    return false;
            }

            if (d == o.fn(-1207244167)) {
                if (allowedChildren9.Contains(e))
                    return true;
                else
                    return false;
            }

            // Reached for any d that matches no branch: a non-parent, a d whose case differs from
            // the stored key, or one of the parentElements keys -1207244442, -1207242765 and
            // -1207266027.
            return false;
        }

        /// <summary>
        /// Hashtable.Contains looks the key up by hash and string equality, so it is case-sensitive
        /// and does not scan. It throws ArgumentNullException when d is null.
        /// </summary>
        internal static bool IsEntity(string d) {
            if (entities.Contains(d))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns '\0' for an unknown name. No value stored by InitEntities is zero, so '\0'
        /// unambiguously means "not found". The (char) cast unboxes the stored object and works
        /// only because every value was boxed as a char. A null d throws ArgumentNullException from
        /// Contains.
        /// </summary>
        internal static char GetEntityChar(string d) {
            if (entities.Contains(d))
                return (char)entities[d];
            else
                return '\0';

        }
        #endregion Fin des méthodes d'accès aux arrays

        #region Méthodes privées
        /// <summary>
        /// Each call to this method or the other Init methods allocates a new list, so running one
        /// again would replace that table rather than extend it.
        /// </summary>
        private static void InitKnownElements() { 
            
            knownElements = new ArrayList();
        
            knownElements.Add(o.fn(-1207244174));
            knownElements.Add(o.fn(-1207244182));
            knownElements.Add(o.fn(-1207244195));
            knownElements.Add(o.fn(-1207244205));
            knownElements.Add(o.fn(-1207244223));
            knownElements.Add(o.fn(-1207244359));
            knownElements.Add(o.fn(-1207244365));
            knownElements.Add(o.fn(-1207258938));
            knownElements.Add(o.fn(-1207244379));
            knownElements.Add(o.fn(-1207244392));
            knownElements.Add(o.fn(-1207244398));
            knownElements.Add(o.fn(-1207264320));
            knownElements.Add(o.fn(-1207264902));
            knownElements.Add(o.fn(-1207244412));
            knownElements.Add(o.fn(-1207244292));
            knownElements.Add(o.fn(-1207244298));
            knownElements.Add(o.fn(-1207244312));
            knownElements.Add(o.fn(-1207244324));
            knownElements.Add(o.fn(-1207244335));
            knownElements.Add(o.fn(-1207244343));
            knownElements.Add(o.fn(-1207244351));
            knownElements.Add(o.fn(-1207270326));
            knownElements.Add(o.fn(-1207244492));
            knownElements.Add(o.fn(-1207244497));
            knownElements.Add(o.fn(-1207244516));
            // This key and the next are also used as entity names in InitEntities.
            knownElements.Add(o.fn(-1207264661));
            knownElements.Add(o.fn(-1207244527));
            knownElements.Add(o.fn(-1207244533));
            knownElements.Add(o.fn(-1207244541));

        } 
    
        /// <summary>
        /// Every parent CanContain branches on is listed here except -1207244063. That is why, in
        /// the first CanContain branch, the child key -1207244063 fails the container check even
        /// though it is in allowedChildren1.
        /// </summary>
        private static void InitContainerElements() { 
            
            containerElements = new ArrayList();
        
            containerElements.Add(o.fn(-1207244427));
            containerElements.Add(o.fn(-1207244442));
            containerElements.Add(o.fn(-1207244455));
            containerElements.Add(o.fn(-1207264751));
            containerElements.Add(o.fn(-1207244465));
            containerElements.Add(o.fn(-1207244080));
            containerElements.Add(o.fn(-1207244478));
            containerElements.Add(o.fn(-1207244620));
            containerElements.Add(o.fn(-1207244626));
            containerElements.Add(o.fn(-1207244087));
            containerElements.Add(o.fn(-1207244633));
            containerElements.Add(o.fn(-1207244646));
            containerElements.Add(o.fn(-1207244653));
            containerElements.Add(o.fn(-1207244668));
            containerElements.Add(o.fn(-1207244547));
            containerElements.Add(o.fn(-1207244554));
            containerElements.Add(o.fn(-1207244561));
            containerElements.Add(o.fn(-1207266027));
            containerElements.Add(o.fn(-1207244094));
            containerElements.Add(o.fn(-1207270011));
            containerElements.Add(o.fn(-1207244576));
            // -1207244229 is the parent whose CanContain branch accepts any key from this list.
            containerElements.Add(o.fn(-1207244229));
            containerElements.Add(o.fn(-1207244583));
            containerElements.Add(o.fn(-1207244589));
            containerElements.Add(o.fn(-1207244237));
            containerElements.Add(o.fn(-1207244288));
            containerElements.Add(o.fn(-1207244601));
            containerElements.Add(o.fn(-1207244249));
            containerElements.Add(o.fn(-1207244167));
            containerElements.Add(o.fn(-1207244261));
            containerElements.Add(o.fn(-1207244273));
            containerElements.Add(o.fn(-1207244746));
            containerElements.Add(o.fn(-1207244753));

        }

        /// <summary>
        /// 13 keys. Because IsLowerCaseElement lowercases its input, only entries that are
        /// themselves lowercase can be matched.
        /// </summary>
        private static void InitLowerCaseElements() {

            lowerCaseElements = new ArrayList();

            lowerCaseElements.Add(o.fn(-1207244768));
            lowerCaseElements.Add(o.fn(-1207244773));
            lowerCaseElements.Add(o.fn(-1207244786));
            lowerCaseElements.Add(o.fn(-1207244675));
            lowerCaseElements.Add(o.fn(-1207244682));
            lowerCaseElements.Add(o.fn(-1207244696));
            lowerCaseElements.Add(o.fn(-1207244708));
            lowerCaseElements.Add(o.fn(-1207244715));
            lowerCaseElements.Add(o.fn(-1207244721));
            lowerCaseElements.Add(o.fn(-1207244733));
            lowerCaseElements.Add(o.fn(-1207267398));
            lowerCaseElements.Add(o.fn(-1207242831));
            lowerCaseElements.Add(o.fn(-1207242844));

        }

        /// <summary>
        /// 18 keys. -1207244773 and -1207244786 also appear in lowerCaseElements; -1207244063 and
        /// -1207242765 also appear in parentElements.
        /// </summary>
        private static void InitSpecialElements() {

            specialElements = new ArrayList();

            specialElements.Add(o.fn(-1207242856));
            specialElements.Add(o.fn(-1207244773));
            specialElements.Add(o.fn(-1207244786));
            specialElements.Add(o.fn(-1207244063));
            specialElements.Add(o.fn(-1207242867));
            specialElements.Add(o.fn(-1207242756));
            specialElements.Add(o.fn(-1207242765));
            specialElements.Add(o.fn(-1207242778));
            specialElements.Add(o.fn(-1207242789));
            specialElements.Add(o.fn(-1207242803));
            specialElements.Add(o.fn(-1207242948));
            specialElements.Add(o.fn(-1207242957));
            specialElements.Add(o.fn(-1207242976));
            specialElements.Add(o.fn(-1207242985));
            specialElements.Add(o.fn(-1207243004));
            specialElements.Add(o.fn(-1207242887));
            specialElements.Add(o.fn(-1207267411));
            specialElements.Add(o.fn(-1207242898));
        
        }

        /// <summary>
        /// 14 keys: the 11 parents CanContain has branches for, plus -1207244442, -1207242765 and
        /// -1207266027, for which CanContain falls through to false.
        /// </summary>
        private static void InitParentElements() {

            parentElements = new ArrayList();

            parentElements.Add(o.fn(-1207244442));
            parentElements.Add(o.fn(-1207244063));
            parentElements.Add(o.fn(-1207244080));
            parentElements.Add(o.fn(-1207244087));
            parentElements.Add(o.fn(-1207242765));
            parentElements.Add(o.fn(-1207266027));
            parentElements.Add(o.fn(-1207244094));
            parentElements.Add(o.fn(-1207244229));
            parentElements.Add(o.fn(-1207244237));
            parentElements.Add(o.fn(-1207244288));
            parentElements.Add(o.fn(-1207244249));
            parentElements.Add(o.fn(-1207244261));
            parentElements.Add(o.fn(-1207244167));
            parentElements.Add(o.fn(-1207244273));

        }

        /// <summary>
        /// Parent for each list in CanContain: 1 is -1207244063, 2 is -1207244080, 3 is
        /// -1207244087, 4 is -1207244094, 5 is -1207244237, 7 is -1207244249, 8 is -1207244261, 10
        /// is -1207244273, 6 is -1207244288 and 9 is -1207244167.
        /// </summary>
        private static void InitAllowedChildren() {

            // Only lists 1 to 3 are filtered again by containerElements in CanContain; membership
            // in any other list is the final answer.
            allowedChildren1 = new ArrayList();

            allowedChildren1.Add(o.fn(-1207244063));
            allowedChildren1.Add(o.fn(-1207244273));
            allowedChildren1.Add(o.fn(-1207244261));
            allowedChildren1.Add(o.fn(-1207244249));
            allowedChildren1.Add(o.fn(-1207244237));

            allowedChildren2 = new ArrayList();

            allowedChildren2.Add(o.fn(-1207244080));
            allowedChildren2.Add(o.fn(-1207244087));

            allowedChildren3 = new ArrayList();

            allowedChildren3.Add(o.fn(-1207244080));
            allowedChildren3.Add(o.fn(-1207244087));

            allowedChildren4 = new ArrayList();
            allowedChildren4.Add(o.fn(-1207244094));

            allowedChildren5 = new ArrayList();
            allowedChildren5.Add(o.fn(-1207244237));
            allowedChildren5.Add(o.fn(-1207244261));
            allowedChildren5.Add(o.fn(-1207244249));

            // The lists are built out of numeric order. Each field is assigned only once, so this
            // order has no effect.
            allowedChildren10 = new ArrayList();
            allowedChildren10.Add(o.fn(-1207244261));
            allowedChildren10.Add(o.fn(-1207244249));
            allowedChildren10.Add(o.fn(-1207244237));
            allowedChildren10.Add(o.fn(-1207244273));

            allowedChildren6 = new ArrayList();
            allowedChildren6.Add(o.fn(-1207244288));
            allowedChildren6.Add(o.fn(-1207244167));
            allowedChildren6.Add(o.fn(-1207244273));
            allowedChildren6.Add(o.fn(-1207244237));
            allowedChildren6.Add(o.fn(-1207244249));
            allowedChildren6.Add(o.fn(-1207244261));

            allowedChildren9 = new ArrayList();
            allowedChildren9.Add(o.fn(-1207244288));
            allowedChildren9.Add(o.fn(-1207244167));
            allowedChildren9.Add(o.fn(-1207244273));
            allowedChildren9.Add(o.fn(-1207244237));
            allowedChildren9.Add(o.fn(-1207244249));
            allowedChildren9.Add(o.fn(-1207244261));

            allowedChildren8 = new ArrayList();
            allowedChildren8.Add(o.fn(-1207244237));
            allowedChildren8.Add(o.fn(-1207244249));

            allowedChildren7 = new ArrayList();
            allowedChildren7.Add(o.fn(-1207244237));
            allowedChildren7.Add(o.fn(-1207244261));

        }

        /// <summary>
        /// Maps entity names to single UTF-16 chars with 248 assignments. Each value is cast to
        /// char here so that the boxed object is a char, which the unboxing cast in GetEntityChar
        /// requires; a boxed int would throw InvalidCastException there.
        /// </summary>
        private static void InitEntities() {

            entities = new Hashtable();

            // The indexer is used rather than Add, so a repeated key keeps the last value written
            // instead of throwing ArgumentException.
            entities[o.fn(-1207242910)] = (char)0xC1;
            entities[o.fn(-1207242921)] = (char)0xE1;
            entities[o.fn(-1207242940)] = (char)0xC2;
            entities[o.fn(-1207243080)] = (char)0xE2;
            entities[o.fn(-1207243092)] = (char)0xB4;
            entities[o.fn(-1207243104)] = (char)0xC6;
            entities[o.fn(-1207243116)] = (char)0xE6;
            entities[o.fn(-1207243128)] = (char)0xC0;
            entities[o.fn(-1207243011)] = (char)0xE0;
            // Values run from 0x22 up to 0x2666. All fit in one char without truncation, and none
            // falls in the surrogate range, so every entry maps to exactly one char.
            entities[o.fn(-1207243022)] = (char)0x2135;
            entities[o.fn(-1207243040)] = (char)0x391;
            entities[o.fn(-1207243052)] = (char)0x3B1;
            entities[o.fn(-1207243064)] = (char)0x26;
            entities[o.fn(-1207243070)] = (char)0x2227;
            entities[o.fn(-1207243212)] = (char)0x2220;
            entities[o.fn(-1207243218)] = (char)0xC5;
            entities[o.fn(-1207243230)] = (char)0xE5;
            entities[o.fn(-1207243242)] = (char)0x2248;
            entities[o.fn(-1207243254)] = (char)0xC3;
            entities[o.fn(-1207243137)] = (char)0xE3;
            entities[o.fn(-1207243156)] = (char)0xC4;
            entities[o.fn(-1207243161)] = (char)0xE4;
            entities[o.fn(-1207243174)] = (char)0x201E;
            entities[o.fn(-1207243186)] = (char)0x392;
            entities[o.fn(-1207243199)] = (char)0x3B2;
            entities[o.fn(-1207243340)] = (char)0xA6;
            entities[o.fn(-1207243351)] = (char)0x2022;
            entities[o.fn(-1207243364)] = (char)0x2229;
            entities[o.fn(-1207243370)] = (char)0xC7;
            entities[o.fn(-1207243381)] = (char)0xE7;
            entities[o.fn(-1207243272)] = (char)0xA2;
            entities[o.fn(-1207243277)] = (char)0x3A7;
            entities[o.fn(-1207243291)] = (char)0x3C7;
            entities[o.fn(-1207243297)] = (char)0x2C6;
            entities[o.fn(-1207243310)] = (char)0x2663;
            entities[o.fn(-1207243322)] = (char)0x2245;
            entities[o.fn(-1207243463)] = (char)0xA9;
            entities[o.fn(-1207243476)] = (char)0x21B5;
            entities[o.fn(-1207243488)] = (char)0x222A;
            entities[o.fn(-1207243494)] = (char)0xA4;
            entities[o.fn(-1207243505)] = (char)0x2020;
            entities[o.fn(-1207243396)] = (char)0x2021;
            entities[o.fn(-1207243407)] = (char)0x2193;
            entities[o.fn(-1207243420)] = (char)0x21D3;
            entities[o.fn(-1207243425)] = (char)0xB0;
            entities[o.fn(-1207243439)] = (char)0x394;
            entities[o.fn(-1207243451)] = (char)0x3B4;
            entities[o.fn(-1207243591)] = (char)0x2666;
            entities[o.fn(-1207243603)] = (char)0xF7;
            entities[o.fn(-1207243614)] = (char)0xC9;
            entities[o.fn(-1207243625)] = (char)0xE9;
            entities[o.fn(-1207243644)] = (char)0xCA;
            entities[o.fn(-1207243528)] = (char)0xEA;
            entities[o.fn(-1207243540)] = (char)0xC8;
            entities[o.fn(-1207243551)] = (char)0xE8;
            entities[o.fn(-1207243562)] = (char)0x2205;
            entities[o.fn(-1207243574)] = (char)0x2003;
            entities[o.fn(-1207243715)] = (char)0x2002;
            entities[o.fn(-1207243728)] = (char)0x395;
            entities[o.fn(-1207243738)] = (char)0x3B5;
            entities[o.fn(-1207243756)] = (char)0x2261;
            entities[o.fn(-1207243768)] = (char)0x397;
            entities[o.fn(-1207243774)] = (char)0x3B7;
            entities[o.fn(-1207243660)] = (char)0xD0;
            entities[o.fn(-1207243666)] = (char)0xF0;
            entities[o.fn(-1207243680)] = (char)0xCB;
            entities[o.fn(-1207243685)] = (char)0xEB;
            entities[o.fn(-1207243698)] = (char)0x20AC;
            entities[o.fn(-1207243711)] = (char)0x2203;
            entities[o.fn(-1207245899)] = (char)0x192;
            entities[o.fn(-1207245912)] = (char)0x2200;
            entities[o.fn(-1207245923)] = (char)0xBD;
            entities[o.fn(-1207245934)] = (char)0xBC;
            entities[o.fn(-1207245945)] = (char)0xBE;
            entities[o.fn(-1207245836)] = (char)0x2044;
            entities[o.fn(-1207245848)] = (char)0x393;
            entities[o.fn(-1207245860)] = (char)0x3B3;
            entities[o.fn(-1207245872)] = (char)0x2265;
            entities[o.fn(-1207245879)] = (char)0x3E;
            entities[o.fn(-1207245886)] = (char)0x2194;
            entities[o.fn(-1207246027)] = (char)0x21D4;
            entities[o.fn(-1207246040)] = (char)0x2665;
            entities[o.fn(-1207246051)] = (char)0x2026;
            entities[o.fn(-1207246062)] = (char)0xCD;
            entities[o.fn(-1207246073)] = (char)0xED;
            entities[o.fn(-1207245964)] = (char)0xCE;
            entities[o.fn(-1207245976)] = (char)0xEE;
            entities[o.fn(-1207245988)] = (char)0xA1;
            entities[o.fn(-1207246000)] = (char)0xCC;
            entities[o.fn(-1207246011)] = (char)0xEC;
            entities[o.fn(-1207246150)] = (char)0x2111;
            entities[o.fn(-1207246162)] = (char)0x221E;
            entities[o.fn(-1207246174)] = (char)0x222B;
            entities[o.fn(-1207246188)] = (char)0x399;
            entities[o.fn(-1207246193)] = (char)0x3B9;
            entities[o.fn(-1207246206)] = (char)0xBF;
            entities[o.fn(-1207246089)] = (char)0x2208;
            entities[o.fn(-1207246102)] = (char)0xCF;
            entities[o.fn(-1207246115)] = (char)0xEF;
            entities[o.fn(-1207246128)] = (char)0x39A;
            entities[o.fn(-1207246140)] = (char)0x3BA;
            entities[o.fn(-1207246280)] = (char)0x39B;
            entities[o.fn(-1207246291)] = (char)0x3BB;
            entities[o.fn(-1207246302)] = (char)0x2329;
            entities[o.fn(-1207246315)] = (char)0xAB;
            entities[o.fn(-1207246327)] = (char)0x2190;
            entities[o.fn(-1207246212)] = (char)0x21D0;
            entities[o.fn(-1207246217)] = (char)0x2308;
            entities[o.fn(-1207246229)] = (char)0x201C;
            entities[o.fn(-1207246241)] = (char)0x2264;
            entities[o.fn(-1207246256)] = (char)0x230A;
            entities[o.fn(-1207246267)] = (char)0x2217;
            entities[o.fn(-1207246406)] = (char)0x25CA;
            entities[o.fn(-1207246420)] = (char)0x200E;
            entities[o.fn(-1207246426)] = (char)0x2039;
            entities[o.fn(-1207246437)] = (char)0x2018;
            entities[o.fn(-1207246449)] = (char)0x3C;
            entities[o.fn(-1207246464)] = (char)0xAF;
            entities[o.fn(-1207246341)] = (char)0x2014;
            entities[o.fn(-1207246353)] = (char)0xB5;
            entities[o.fn(-1207246365)] = (char)0xB7;
            entities[o.fn(-1207246384)] = (char)0x2212;
            entities[o.fn(-1207246396)] = (char)0x39C;
            entities[o.fn(-1207246531)] = (char)0x3BC;
            entities[o.fn(-1207246538)] = (char)0x2207;
            // Values are stored as given; GetEntityChar returns them unchanged, with no
            // normalisation or fallback.
            entities[o.fn(-1207246550)] = (char)0xA0;
            entities[o.fn(-1207246563)] = (char)0x2013;
            entities[o.fn(-1207246575)] = (char)0x2260;
            entities[o.fn(-1207246582)] = (char)0x220B;
            entities[o.fn(-1207246589)] = (char)0xAC;
            entities[o.fn(-1207246475)] = (char)0x2209;
            entities[o.fn(-1207246487)] = (char)0x2284;
            entities[o.fn(-1207246500)] = (char)0xD1;
            entities[o.fn(-1207246511)] = (char)0xF1;
            entities[o.fn(-1207246522)] = (char)0x39D;
            entities[o.fn(-1207246657)] = (char)0x3BD;
            entities[o.fn(-1207246672)] = (char)0xD3;
            entities[o.fn(-1207246683)] = (char)0xF4;
            entities[o.fn(-1207246695)] = (char)0x152;
            entities[o.fn(-1207246707)] = (char)0x153;
            entities[o.fn(-1207246719)] = (char)0xD2;
            entities[o.fn(-1207246602)] = (char)0xF2;
            entities[o.fn(-1207246613)] = (char)0x203E;
            entities[o.fn(-1207246625)] = (char)0x3A9;
            entities[o.fn(-1207246637)] = (char)0x3C9;
            entities[o.fn(-1207246649)] = (char)0x39F;
            entities[o.fn(-1207246795)] = (char)0x3BF;
            entities[o.fn(-1207246805)] = (char)0x2295;
            entities[o.fn(-1207246817)] = (char)0x2228;
            entities[o.fn(-1207246832)] = (char)0xAA;
            entities[o.fn(-1207246837)] = (char)0xBA;
            entities[o.fn(-1207246722)] = (char)0xD8;
            entities[o.fn(-1207246733)] = (char)0xF8;
            entities[o.fn(-1207246752)] = (char)0xD5;
            entities[o.fn(-1207246763)] = (char)0xF5;
            entities[o.fn(-1207246774)] = (char)0x2297;
            entities[o.fn(-1207244865)] = (char)0xD6;
            entities[o.fn(-1207244878)] = (char)0xF6;
            entities[o.fn(-1207244891)] = (char)0xB6;
            entities[o.fn(-1207244904)] = (char)0x2202;
            entities[o.fn(-1207244909)] = (char)0x2030;
            entities[o.fn(-1207244928)] = (char)0x22A5;
            entities[o.fn(-1207244805)] = (char)0x3A6;
            entities[o.fn(-1207244819)] = (char)0x3C6;
            entities[o.fn(-1207244825)] = (char)0x3C0;
            entities[o.fn(-1207244840)] = (char)0x3D6;
            entities[o.fn(-1207244846)] = (char)0xB1;
            entities[o.fn(-1207244857)] = (char)0xA3;
            entities[o.fn(-1207244997)] = (char)0x2032;
            entities[o.fn(-1207245009)] = (char)0x2033;
            entities[o.fn(-1207245021)] = (char)0x220F;
            entities[o.fn(-1207245034)] = (char)0x221D;
            entities[o.fn(-1207245047)] = (char)0x3A8;
            entities[o.fn(-1207245053)] = (char)0x3C8;
            entities[o.fn(-1207244939)] = (char)0x22;
            entities[o.fn(-1207244952)] = (char)0x221A;
            entities[o.fn(-1207244964)] = (char)0x232A;
            entities[o.fn(-1207244969)] = (char)0xBB;
            entities[o.fn(-1207244981)] = (char)0x2192;
            entities[o.fn(-1207245122)] = (char)0x21D2;
            entities[o.fn(-1207245135)] = (char)0x2309;
            entities[o.fn(-1207245147)] = (char)0x201D;
            entities[o.fn(-1207245159)] = (char)0x211C;
            entities[o.fn(-1207245172)] = (char)0xAE;
            entities[o.fn(-1207245178)] = (char)0x230B;
            entities[o.fn(-1207245061)] = (char)0x3A1;
            entities[o.fn(-1207245075)] = (char)0x3C1;
            entities[o.fn(-1207245081)] = (char)0x200F;
            entities[o.fn(-1207245095)] = (char)0x203A;
            entities[o.fn(-1207245106)] = (char)0x2019;
            entities[o.fn(-1207245118)] = (char)0x201A;
            entities[o.fn(-1207245258)] = (char)0x160;
            entities[o.fn(-1207245269)] = (char)0x161;
            entities[o.fn(-1207245288)] = (char)0x22C5;
            entities[o.fn(-1207245293)] = (char)0xA7;
            entities[o.fn(-1207245306)] = (char)0xAD;
            entities[o.fn(-1207245192)] = (char)0x3A3;
            entities[o.fn(-1207245204)] = (char)0x3C3;
            entities[o.fn(-1207245216)] = (char)0x3C2;
            entities[o.fn(-1207245227)] = (char)0x223C;
            entities[o.fn(-1207245233)] = (char)0x2660;
            // This key is also added to knownElements, so IsEntity and IsKnownElement both accept
            // it.
            entities[o.fn(-1207264661)] = (char)0x2282;
            entities[o.fn(-1207245380)] = (char)0x2286;
            entities[o.fn(-1207245385)] = (char)0x2211;
            // This key is likewise shared with knownElements.
            entities[o.fn(-1207244527)] = (char)0x2283;
            entities[o.fn(-1207245399)] = (char)0xB9;
            entities[o.fn(-1207245412)] = (char)0xB2;
            entities[o.fn(-1207245417)] = (char)0xB3;
            entities[o.fn(-1207245430)] = (char)0x2287;
            entities[o.fn(-1207245315)] = (char)0xDF;
            entities[o.fn(-1207245327)] = (char)0x3A4;
            entities[o.fn(-1207245333)] = (char)0x3C4;
            entities[o.fn(-1207245347)] = (char)0x2234;
            entities[o.fn(-1207245358)] = (char)0x398;
            entities[o.fn(-1207245370)] = (char)0x3B8;
            entities[o.fn(-1207245510)] = (char)0x3D1;
            entities[o.fn(-1207245527)] = (char)0x2009;
            entities[o.fn(-1207245538)] = (char)0xDE;
            entities[o.fn(-1207245550)] = (char)0xFE;
            entities[o.fn(-1207245562)] = (char)0x2DC;
            entities[o.fn(-1207245446)] = (char)0xD7;
            entities[o.fn(-1207245458)] = (char)0x2122;
            entities[o.fn(-1207245470)] = (char)0xDA;
            entities[o.fn(-1207245481)] = (char)0xFA;
            entities[o.fn(-1207245500)] = (char)0x2191;
            entities[o.fn(-1207245633)] = (char)0x21D1;
            entities[o.fn(-1207245646)] = (char)0xDB;
            entities[o.fn(-1207245658)] = (char)0xFB;
            entities[o.fn(-1207245670)] = (char)0xD9;
            entities[o.fn(-1207245681)] = (char)0xF9;
            entities[o.fn(-1207245572)] = (char)0xA8;
            entities[o.fn(-1207245578)] = (char)0x3D2;
            entities[o.fn(-1207245590)] = (char)0x3A5;
            entities[o.fn(-1207245608)] = (char)0x3C5;
            entities[o.fn(-1207245618)] = (char)0xDC;
            entities[o.fn(-1207245631)] = (char)0xFC;
            entities[o.fn(-1207245772)] = (char)0x2118;
            entities[o.fn(-1207245783)] = (char)0x39E;
            entities[o.fn(-1207245790)] = (char)0x3BE;
            entities[o.fn(-1207245797)] = (char)0xDD;
            entities[o.fn(-1207245816)] = (char)0xFD;
            entities[o.fn(-1207245699)] = (char)0xA5;
            entities[o.fn(-1207245705)] = (char)0x178;
            entities[o.fn(-1207245718)] = (char)0xFF;
            entities[o.fn(-1207245731)] = (char)0x396;
            entities[o.fn(-1207245744)] = (char)0x3B6;
            entities[o.fn(-1207245749)] = (char)0x200D;
            // This is the last write; from here on the table is only read, through IsEntity and
            // GetEntityChar.
            entities[o.fn(-1207239747)] = (char)0x200C;

        }
        #endregion Fin des méthodes privées
    }
}
