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
    public class CommonResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CommonResources() {
        }
        
        /// <summary>
        ///   Gibt die vom in dieser Klasse zwischengespeicherte ResourceManager-Instanz zurück.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GardeNo.UI.Resources.CommonResources", typeof(CommonResources).Assembly);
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
        ///   Sucht eine lokalisierte Zeichenfolge, die Heute ähnelt.
        /// </summary>
        public static string Days_Today {
            get {
                return ResourceManager.GetString("Days_Today", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Morgen ähnelt.
        /// </summary>
        public static string Days_Tomorrow {
            get {
                return ResourceManager.GetString("Days_Tomorrow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Gestern ähnelt.
        /// </summary>
        public static string Days_Yesterday {
            get {
                return ResourceManager.GetString("Days_Yesterday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Nicht erneut zeigen ähnelt.
        /// </summary>
        public static string Message_DoNotShowAgain {
            get {
                return ResourceManager.GetString("Message_DoNotShowAgain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die G ähnelt (Datumsformat der Dateiliste).
        /// </summary>
        public static string Output_DateTime {
            get {
                return ResourceManager.GetString("Output_DateTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Lade... ähnelt.
        /// </summary>
        public static string Msg_Loading {
            get {
                return ResourceManager.GetString("Msg_Loading", resourceCulture);
            }
        }
        
        public static string Name_InvariantCulture {
            get {
                return ResourceManager.GetString("Name_InvariantCulture", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Ein Benutzer-Programmparameter wurde nicht akzeptiert. Möglicherweise existiert die Datei oder der Pfad nicht ähnelt.
        /// </summary>
        public static string ProgramArgumentException {
            get {
                return ResourceManager.GetString("ProgramArgumentException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Programmparameter ungültig ähnelt.
        /// </summary>
        public static string ProgramArgumentException_Title {
            get {
                return ResourceManager.GetString("ProgramArgumentException_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} am {1} ähnelt.
        /// </summary>
        public static string RelativeDateTimeCompletePattern {
            get {
                return ResourceManager.GetString("RelativeDateTimeCompletePattern", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0:t} Uhr ähnelt.
        /// </summary>
        public static string ShortTimeCompletePattern {
            get {
                return ResourceManager.GetString("ShortTimeCompletePattern", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Es ist ein technischer Fehler aufgetreten. Das Programm musste beendet werden ähnelt.
        /// </summary>
        public static string TechnicalExceptionMessageKey {
            get {
                return ResourceManager.GetString("TechnicalExceptionMessageKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Technischer Fehler ähnelt.
        /// </summary>
        public static string TechnicalExceptionMessageKey_Title {
            get {
                return ResourceManager.GetString("TechnicalExceptionMessageKey_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} B/s ähnelt.
        /// </summary>
        public static string Throughput_sec {
            get {
                return ResourceManager.GetString("Throughput_sec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} Tag ähnelt.
        /// </summary>
        public static string TimeSpan_Day {
            get {
                return ResourceManager.GetString("TimeSpan_Day", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} Tage ähnelt.
        /// </summary>
        public static string TimeSpan_Days {
            get {
                return ResourceManager.GetString("TimeSpan_Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} Stunde ähnelt.
        /// </summary>
        public static string TimeSpan_Hour {
            get {
                return ResourceManager.GetString("TimeSpan_Hour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} Stunden ähnelt.
        /// </summary>
        public static string TimeSpan_Hours {
            get {
                return ResourceManager.GetString("TimeSpan_Hours", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0}ms ähnelt.
        /// </summary>
        public static string TimeSpan_Milliseconds {
            get {
                return ResourceManager.GetString("TimeSpan_Milliseconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} Minute ähnelt.
        /// </summary>
        public static string TimeSpan_Minute {
            get {
                return ResourceManager.GetString("TimeSpan_Minute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} Minuten ähnelt.
        /// </summary>
        public static string TimeSpan_Minutes {
            get {
                return ResourceManager.GetString("TimeSpan_Minutes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} Sekunde ähnelt.
        /// </summary>
        public static string TimeSpan_Second {
            get {
                return ResourceManager.GetString("TimeSpan_Second", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} Sekunden ähnelt.
        /// </summary>
        public static string TimeSpan_Seconds {
            get {
                return ResourceManager.GetString("TimeSpan_Seconds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Es ist ein neues Update für den {0} verfügbar! ähnelt.
        /// </summary>
        public static string Update_Check_Message {
            get {
                return ResourceManager.GetString("Update_Check_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die {0} Update ähnelt.
        /// </summary>
        public static string Update_Message {
            get {
                return ResourceManager.GetString("Update_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Das Programm wurde erfolgereich aktualisiert. Es wird nun neugestartet ähnelt.
        /// </summary>
        public static string Update_Needed_Message {
            get {
                return ResourceManager.GetString("Update_Needed_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Das Programm ist auf dem aktuellen Stand. Ein Update ist daher nicht notwendig. ähnelt.
        /// </summary>
        public static string Update_NotNeeded_Message {
            get {
                return ResourceManager.GetString("Update_NotNeeded_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Lade Updates... ähnelt.
        /// </summary>
        public static string Update_Progress_Download {
            get {
                return ResourceManager.GetString("Update_Progress_Download", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Lade {0} runter... ähnelt.
        /// </summary>
        public static string Update_Progress_DownloadFile {
            get {
                return ResourceManager.GetString("Update_Progress_DownloadFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Update ähnelt.
        /// </summary>
        public static string Update_Progress_StartUpdate {
            get {
                return ResourceManager.GetString("Update_Progress_StartUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Jetzt updaten ähnelt.
        /// </summary>
        public static string Update_Question_Button {
            get {
                return ResourceManager.GetString("Update_Question_Button", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Hiermit startet das Programm einen neuen Updatevorgang. Es wird dazu heruntergefahren und sollbe nicht während der Ausführung of Programmaufgaben erfolgen. Das Update kann einige Zeit beanspruchen. Bei einem Fehler oder Fehlschlagen kann die Anwendung möglicherweise nicht mehr benutzt werden.  Fortfahren? ähnelt.
        /// </summary>
        public static string Update_Question_Message {
            get {
                return ResourceManager.GetString("Update_Question_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Update? ähnelt.
        /// </summary>
        public static string Update_Question_Title {
            get {
                return ResourceManager.GetString("Update_Question_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Es ist ein neues Update verfügbar! ähnelt.
        /// </summary>
        public static string Update_Title {
            get {
                return ResourceManager.GetString("Update_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Bitte warten ähnelt.
        /// </summary>
        public static string Wait_Message {
            get {
                return ResourceManager.GetString("Wait_Message", resourceCulture);
            }
        }
    }
}
