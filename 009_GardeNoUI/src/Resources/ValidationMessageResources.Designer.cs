namespace GardeNo.UI.Resources {
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen lokalisierter Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder-Klasse
    // über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen dann ResGen
    // mit der Option /str erneut aus, oder richten Sie Ihr VS-Projekt neu ein.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ValidationMessageResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ValidationMessageResources() {
        }
        
        /// <summary>
        ///   Gibt die vom in dieser Klasse zwischengespeicherte ResourceManager-Instanz zurück.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GardeNo.UI.Resources.ValidationMessageResources", typeof(ValidationMessageResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Bitte einen Dateinamen angeben. ähnelt.
        /// </summary>
        public static string FilenameValidationRule_Empty {
            get {
                return ResourceManager.GetString("FilenameValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der eingegebene Dateiname ist fehlerhaft. ähnelt.
        /// </summary>
        public static string FilenameValidationRule_Invalid {
            get {
                return ResourceManager.GetString("FilenameValidationRule_Invalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der Dateiname darf nicht diese Zeichen enthalten: &quot;, &lt;, &gt;, |, NUL oder andere Steuerzeichen. ähnelt.
        /// </summary>
        public static string FilenameValidationRule_InvalidCharacters {
            get {
                return ResourceManager.GetString("FilenameValidationRule_InvalidCharacters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der Pfad muss relativ zum Programmpfad sein. ähnelt.
        /// </summary>
        public static string FilepathValidationRule_Absolute {
            get {
                return ResourceManager.GetString("FilepathValidationRule_Absolute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der Dateipfad ist leer. Bitte einen Pfad angeben. ähnelt.
        /// </summary>
        public static string FilepathValidationRule_Empty {
            get {
                return ResourceManager.GetString("FilepathValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der eingegebene Dateipfad ist fehlerhaft. ähnelt.
        /// </summary>
        public static string FilepathValidationRule_Invalid {
            get {
                return ResourceManager.GetString("FilepathValidationRule_Invalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der Dateipfad ist zu lang. Der Pfad darf aus maximal {0} Unterordnern bestehen. ähnelt.
        /// </summary>
        public static string FilepathValidationRule_MaxDepth {
            get {
                return ResourceManager.GetString("FilepathValidationRule_MaxDepth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Es wurden keine Elemente gefunden. Bitte tragen Sie mindestens ein Element ein. ähnelt.
        /// </summary>
        public static string HasNoItemsValidationRule_Empty {
            get {
                return ResourceManager.GetString("HasNoItemsValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der Hostname ist leer. Bitte einen Namen angeben. ähnelt.
        /// </summary>
        public static string HostnameValidationRule_Empty {
            get {
                return ResourceManager.GetString("HostnameValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der eingegebene Hostname ist fehlerhaft. Zeichen, die nicht im ASCII-Alphabet Aa-Zz, Null-9 und Bindestrich vorkommen, sind nicht zulässig ähnelt.
        /// </summary>
        public static string HostnameValidationRule_Format {
            get {
                return ResourceManager.GetString("HostnameValidationRule_Format", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der Hostname darf maximal 253 Zeichen lang sein. ähnelt.
        /// </summary>
        public static string HostnameValidationRule_Length {
            get {
                return ResourceManager.GetString("HostnameValidationRule_Length", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der Hostname darf nicht mit einem Bindestrich beginnen oder aufhören. ähnelt.
        /// </summary>
        public static string HostnameValidationRule_PartFormat {
            get {
                return ResourceManager.GetString("HostnameValidationRule_PartFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der Hostname darf einzeln aufgeteilt maximal 63 Zeichen lang sein. ähnelt.
        /// </summary>
        public static string HostnameValidationRule_PartLength {
            get {
                return ResourceManager.GetString("HostnameValidationRule_PartLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die IP-Adresse ist leer. Bitte eine IP-Adresse angeben. ähnelt.
        /// </summary>
        public static string IPv4ValidationRule_Empty {
            get {
                return ResourceManager.GetString("IPv4ValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die eingegebene IP-Adresse ist fehlerhaft. ähnelt.
        /// </summary>
        public static string IPv4ValidationRule_Format {
            get {
                return ResourceManager.GetString("IPv4ValidationRule_Format", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Alle Teile der IP-Adresse müssen dezimale, vierstellige, positive Zahlen sein. ähnelt.
        /// </summary>
        public static string IPv4ValidationRule_NumberFormat {
            get {
                return ResourceManager.GetString("IPv4ValidationRule_NumberFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die Zahl des IP-Adresseintrags muss im Bereich 0 bis 255 liegen und darf kein Bindestrich beinhalten. ähnelt.
        /// </summary>
        public static string IPv4ValidationRule_NumberRange {
            get {
                return ResourceManager.GetString("IPv4ValidationRule_NumberRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die IP-Adresse ist leer. Bitte eine IP-Adresse angeben. ähnelt.
        /// </summary>
        public static string IPv6ValidationRule_Empty {
            get {
                return ResourceManager.GetString("IPv6ValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die eingegebene IP-Adresse ist fehlerhaft. ähnelt.
        /// </summary>
        public static string IPv6ValidationRule_Format {
            get {
                return ResourceManager.GetString("IPv6ValidationRule_Format", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Alle Teile der IP-Adresse müssen hexadezimale, maximal vierstellige, positive Zahlen sein. ähnelt.
        /// </summary>
        public static string IPv6ValidationRule_NumberFormat {
            get {
                return ResourceManager.GetString("IPv6ValidationRule_NumberFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die Zahl des IP-Adresseintrages muss im Bereich 0 bis FFFF liegen. ähnelt.
        /// </summary>
        public static string IPv6ValidationRule_NumberRange {
            get {
                return ResourceManager.GetString("IPv6ValidationRule_NumberRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Keine Eingabe für {0} erfasst. Bitte Angabe tätigen. ähnelt.
        /// </summary>
        public static string NumberValidationRule_Empty {
            get {
                return ResourceManager.GetString("NumberValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die eingegebene Zahl ist ungültig. „{0}“ ist keine Zahl. ähnelt.
        /// </summary>
        public static string NumberValidationRule_Invalid {
            get {
                return ResourceManager.GetString("NumberValidationRule_Invalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die eingegebene Zahl ist ungültig. Die Zahl muss größer oder gleich {0} und kleiner oder gleich {1} sein. ähnelt.
        /// </summary>
        public static string NumberValidationRule_Range {
            get {
                return ResourceManager.GetString("NumberValidationRule_Range", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Keine Eingabe der Portnummer erfasst. Bitte Angabe tätigen. ähnelt.
        /// </summary>
        public static string PortNumberValidationRule_Empty {
            get {
                return ResourceManager.GetString("PortNumberValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Keine Eingabe der {0} erfasst. Bitte Angabe tätigen. ähnelt.
        /// </summary>
        public static string StringValidationRule_Empty {
            get {
                return ResourceManager.GetString("StringValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die Zeichenfolge ist zu lang, muss kürzer als {0} Zeichen sein. ähnelt.
        /// </summary>
        public static string StringValidationRule_LengthMax {
            get {
                return ResourceManager.GetString("StringValidationRule_LengthMax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die Zeichenfolge ist zu kurz, muss größer als {0} Zeichen sein. ähnelt.
        /// </summary>
        public static string StringValidationRule_LengthMin {
            get {
                return ResourceManager.GetString("StringValidationRule_LengthMin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Die Eingabe für {0} hat nicht das Format {1} ähnelt.
        /// </summary>
        public static string StringValidationRule_Pattern {
            get {
                return ResourceManager.GetString("StringValidationRule_Pattern", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Keine Eingabe der URI erfasst. Bitte Angabe tätigen. ähnelt.
        /// </summary>
        public static string UriValidationRule_Empty {
            get {
                return ResourceManager.GetString("UriValidationRule_Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Der angegebene Eingang für URI ist ungültig. ähnelt.
        /// </summary>
        public static string UriValidationRule_Invalid {
            get {
                return ResourceManager.GetString("UriValidationRule_Invalid", resourceCulture);
            }
        }
    }
}
