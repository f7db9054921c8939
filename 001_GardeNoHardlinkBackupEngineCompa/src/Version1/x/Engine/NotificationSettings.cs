/*
 * Holds how a job reports its result: showing the log file and sending e-mail. These options are
 * read from and written to a "notification" element with "showlog" and "sendmail" children.
 * Recipients are kept as arrays but also exposed as ";"-separated strings, the form used in the
 * XML attributes. WriteToRBD writes nothing unless Enabled, which needs the log display or at
 * least one To entry. ReadFromRBD expects the reader on the "notification" element and stops at
 * the first child it does not know.
 */
using System;
using System.Xml;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine
{
  [Serializable]
  public class NotificationSettings
  {
    private bool notifyOnlyOnErrors;
    private bool showLogFile;

    private string[] emailTo;
    private string[] emailCC;
    private string emailSubject;
    private string emailMessage;

    public bool NotifyOnlyOnErrors
    {
      get { return notifyOnlyOnErrors; }
      set { notifyOnlyOnErrors = value; }
    }

    public bool ShowLogFile
    {
      get { return showLogFile; }
      set { showLogFile = value; }
    }

    public bool SendEMail
    {
      // CC entries alone do not count; only the To array decides.
      get { return emailTo != null && emailTo.Length > 0; }
    }

    public string[] EMailTo
    {
      get { return emailTo; }
      set { emailTo = value; }
    }

    public string EMailToAsString
    {
      get
      {
        return StringUtilities.ArrayToString(emailTo, ";");
      }
      set
      {
        // Null or empty input gives an empty array, so SendEMail turns false instead of throwing
        // on a null array.
        if (string.IsNullOrEmpty(value))
        {
          emailTo = new string[0];
          return;
        }

        // Empty entries are kept: "a;;b" gives three elements, one of them empty, and each still
        // counts for SendEMail.
        emailTo = value.Split(new char[] { ';' });
      }
    }

    public string[] EMailCC
    {
      get { return emailCC; }
      set { emailCC = value; }
    }

    public string EMailCCAsString
    {
      get
      {
        return StringUtilities.ArrayToString(emailCC, ";");
      }
      set
      {
        if (string.IsNullOrEmpty(value))
        {
          emailCC = new string[0];
          return;
        }

        emailCC = value.Split(new char[] { ';' });
      }
    }

    public string EMailSubject
    {
      get { return emailSubject; }
      set { emailSubject = value; }
    }

    public string EMailMessage
    {
      get { return emailMessage; }
      set { emailMessage = value; }
    }

    public bool Enabled
    {
      get { return ShowLogFile || SendEMail; }
    }

    /// <summary>
    /// ShowLogFile and NotifyOnlyOnErrors stay as they are; afterwards SendEMail is false.
    /// </summary>
    public void ClearEMail()
    {
      EMailTo = null;
      EMailCC = null;
      EMailSubject = null;
      EMailMessage = null;
    }

    /// <summary>
    /// Initialisiert diese Instanz der NotificationSettings Klasse von einem XmlReader aus.
    /// </summary>
    /// <param name="reader">Der Reader von dem gelesen werden soll.</param>
    /// <param name="fileVersion">Die Version der Datei.</param>
    public void ReadFromRBD(XmlReader reader, Version fileVersion)
    {
      ArgumentChecker.CheckNotNull(reader, "reader");
      ArgumentChecker.CheckNotNull(fileVersion, "fileVersion");

      // On any other element nothing is read and every field keeps its value.
      if (reader.Name.Equals("notification"))
      {
        ReadToNextStartElement(reader);
        while (reader.IsStartElement())
        {
          // The attribute name is spelled as WriteToRBD writes it; each child element sets the
          // flag again, so the last child read decides it.
          string onErrs = reader.GetAttribute("onlyOnErros");
          notifyOnlyOnErrors =
            !string.IsNullOrEmpty(onErrs) && onErrs.Equals(
            "true", StringComparison.InvariantCultureIgnoreCase);

          if (reader.IsStartElement("showlog"))
          {
            showLogFile = true;
            // IsStartElement calls MoveToContent, so whitespace between the children is skipped by
            // the next loop test.
            reader.Read();
          }
          else if (reader.IsStartElement("sendmail"))
          {
            // A missing "to" or "cc" attribute yields null, which the setters turn into an empty
            // array; subject and message can stay null.
            this.EMailToAsString = reader.GetAttribute("to");
            this.EMailCCAsString = reader.GetAttribute("cc");
            this.EMailSubject = reader.GetAttribute("subject");
            this.EMailMessage = reader.GetAttribute("message");

            reader.Read();
          }
          else
          {
            // Reading stops on an unknown element and the reader is left on it; the closing
            // "notification" tag also ends the loop because it is not a start element.
            return;
          }
        }
      }
    }

    private bool ReadToNextStartElement(XmlReader reader)
    {
      // Reads at least one node, so the reader leaves the "notification" start tag before looking
      // for a child.
      while (reader.Read())
      {
        if (reader.IsStartElement())
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Speichert den diese Informationen in eine Datei.
    /// </summary>
    /// <param name="writer">Beschreibt den XmlWriter sich speichern soll.</param>
    public void WriteToRBD(XmlWriter writer)
    {
      ArgumentChecker.CheckNotNull(writer, "writer");

      if (this.Enabled)
      {
        writer.WriteStartElement("notification");

        if (this.ShowLogFile)
        {
          writer.WriteStartElement("showlog");
          if (notifyOnlyOnErrors)
          {
            writer.WriteAttributeString("onlyOnErros", "true");
          }
          writer.WriteEndElement();
        }

        if (this.SendEMail)
        {
          writer.WriteStartElement("sendmail");
          if (notifyOnlyOnErrors)
          {
            writer.WriteAttributeString("onlyOnErros", "true");
          }

          // Empty lists are left out; reading back a missing attribute gives the same empty array.
          if (!string.IsNullOrEmpty(EMailToAsString))
          {
            writer.WriteAttributeString("to", EMailToAsString);
          }

          if (!string.IsNullOrEmpty(EMailCCAsString))
          {
            writer.WriteAttributeString("cc", EMailCCAsString);
          }

          if (!string.IsNullOrEmpty(emailSubject))
          {
            writer.WriteAttributeString("subject", emailSubject);
          }

          if (!string.IsNullOrEmpty(emailMessage))
          {
            writer.WriteAttributeString("message", emailMessage);
          }

          writer.WriteEndElement();
        }

        writer.WriteEndElement();
      }
    }
  }
}
