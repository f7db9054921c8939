/*
 * Serves one notification session: it keeps an in-memory queue of messages for clients, mails the
 * e-mail part of each message, and stores per-user and default e-mail settings. OnStart loads the
 * settings file, which the Configure methods update and write back. GetEMailConfiguration falls
 * back to options downloaded once from ApplicationUri when no local entry exists. SendMessage
 * queues the message, moves its e-mail and CC receivers into a separate message that is mailed,
 * then tells the client callback. Clients collect the remaining receivers protocol by protocol
 * through RetrieveMessagesByProtocol.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using JetBrains.Annotations;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.Engine.Resources;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers;
using GardeNo.License;
using GardeNo.Logging;
using GardeNo.Net;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Service.Server {
   public class NotificationSession : AbstractDeamonSession, INotificationSession {
      /// <summary>
      /// Proxy created in the constructor; SendMessage always calls it in finally.
      /// </summary>
      private readonly INotificationSessionCallBack callback;

      public NotificationSession(Type sessionType, string sessionId, int clientProcessId, string userName, ISessionServiceService sessionService)
         : base(sessionType, sessionId, clientProcessId, userName, sessionService)
      {
         callback = CreateCallbackProxy<INotificationSessionCallBack>();
      }

      /// <summary>
      /// Static, so every session shares one base address for the central download.
      /// </summary>
      private static string applicationUri;

      public static string ApplicationUri {
         get { return applicationUri; }
         [CanBeNull]
         set { applicationUri = value; }
      }

      /// <summary>
      /// Null until OnStart; every configuration and lookup method dereferences it, so they need
      /// OnStart to have run.
      /// </summary>
      private NotificationSettingsTO notificationSettings;

      protected override void OnStart()
      {
         notificationSettings = NotificationSettingsTO.Read(FileSystem.Instance);
      }

      /// <summary>
      /// Returns whether writing the updated settings succeeded; the change stays in memory either
      /// way.
      /// </summary>
      public bool ConfigureEMailDefault([NotNull] EMailOptionsTO eMailOptions)
      {
         ArgumentChecker.CheckNotNull(eMailOptions, nameof(eMailOptions));
         notificationSettings.SetEMailOptionsDefault(eMailOptions);
         return notificationSettings.Write(FileSystem.Instance);
      }

      public bool ConfigureEMailForUser([NotNull] string userName, [NotNull] EMailOptionsTO eMailOptions)
      {
         ArgumentChecker.CheckNotNull(userName, nameof(userName));
         ArgumentChecker.CheckNotNull(eMailOptions, nameof(eMailOptions));
         notificationSettings.SetEMailOptionsForUser(userName, eMailOptions);
         return notificationSettings.Write(FileSystem.Instance);
      }

      /// <summary>
      /// Returns null when only a global entry exists and globals are not allowed. When the lookup
      /// yields nothing, the centrally downloaded options are used, which may also be null.
      /// </summary>
      [CanBeNull]
      public EMailOptionsTO GetEMailConfiguration(string userName, bool allowGlobalConfigurations = true)
      {
         var result = notificationSettings.GetEMailConfiguration(userName, out var isUserConfiguration);
         if(!isUserConfiguration && !allowGlobalConfigurations) return null;
         if(result == null) {
            result = GetEMailConfigFromCentral();
         }
         return result;
      }

      /// <summary>
      /// Per-session cache; the flag is set before the request, so a failed download is not retried
      /// and null stays cached.
      /// </summary>
      private bool applicationUriResolved;
      private EMailOptionsTO applicationUriEMailOptions;

      private EMailOptionsTO GetEMailConfigFromCentral()
      {
         if (applicationUriResolved) return applicationUriEMailOptions;
         applicationUriResolved = true;
         applicationUriEMailOptions = null;
         try {
            var request = WebRequest.Create(ApplicationUri + @"/DownLoad/a4e21963-a4dc-4847-a0a9-ab0330f290b5");
            using (var httpResponse = request.GetResponse())
            using (var reader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8)) {
               // The decryption key is the third dot-separated part of the product name plus the
               // major version, so a product "A.B.C" at version 4 gives "C4"; a product name with
               // fewer than three parts throws, which the catch absorbs.
               var productName = AssemblyHelper.GetAssemblyProduct(Assembly.GetAssembly(GetType())).Split('.')[2];
               productName += AssemblyHelper.GetAssemblyVersion(Assembly.GetAssembly(GetType())).Major;
               var xmlText = LicenseHelper.DecryptMessage(reader.ReadToEnd(), productName);
               // A null decryption result leaves the cached options null.
               if(xmlText != null) {
                  using (var stringReader = new StringReader(xmlText)) {
                     var xs = new XmlSerializer(typeof(EMailOptionsTO));
                     var obj = (EMailOptionsTO)xs.Deserialize(stringReader);
                     obj.SMTPPassword = obj.SMTPPasswordEncrypted;
                     applicationUriEMailOptions = obj;
                  }
               }
            }
         } catch {
            // silently return, no internet connection, no URI, no central address
         }
         return applicationUriEMailOptions;
      }

      /// <summary>
      /// Validates, then queues the original message under the lock before mailing. The e-mail and
      /// CC receivers are then removed from it, so only its other receivers stay queued. If mailing
      /// throws, the callback in finally still reports the receivers that remain.
      /// </summary>
      public void SendMessage(MessageTO message)
      {
         ArgumentChecker.CheckNotNull(message, nameof(message));

         message.CheckValid(true, true, true);

         lock(this) {
            notificationQueue.Add(message);
         }

         try {
            string[] adressesEMail = message.GetReceiverAdresses(MessageTO.PROTOCOL_EMAIL);
            if(adressesEMail.Length > 0) {
               var eMailMailMessage = message.CopyToAddresses(MessageTO.PROTOCOL_EMAIL, adressesEMail);
               eMailMailMessage.AddReceivers(MessageTO.PROTOCOL_EMAILCC, message.GetReceiverAdresses(MessageTO.PROTOCOL_EMAILCC));
               // A null address removes every receiver of that protocol.
               message.RemoveReceiversByProtocol(MessageTO.PROTOCOL_EMAIL, null);
               message.RemoveReceiversByProtocol(MessageTO.PROTOCOL_EMAILCC, null);
               SendMessageAsMail(eMailMailMessage);
            }
         } finally {
            callback.MessageAdded(message.Receivers);
         }
      }

      /// <summary>
      /// Uses the sender's configuration and throws a BackupException when none exists or e-mail is
      /// disabled. A send failure is rethrown as a BackupException carrying the first inner
      /// exception, or the failure itself when it has none. The helper is disposed in finally.
      /// </summary>
      private void SendMessageAsMail([NotNull] MessageTO message)
      {
         var eMailMessage = GetEMailConfiguration(message.Sender);
         if(eMailMessage == null || !eMailMessage.IsEMailEnabled) {
            throw new BackupException(ErrorMessageResources.BackupException_Notification_NoEMailSenderForUserOrDefault, ServiceErrorMessageResources.BackupException_Notification_Location, message.Sender, message.GetReceiverAdressesAsString(MessageTO.PROTOCOL_EMAIL), null);
         }

         var mailHelper = new EMailHelper(eMailMessage.SMTPServer, eMailMessage.SMTPPort, eMailMessage.SMTPSSL, eMailMessage.EMailAddress, eMailMessage.SMTPUser, eMailMessage.SMTPPassword);

         try {
            mailHelper.SendMail(message.GetReceiverAdresses(MessageTO.PROTOCOL_EMAIL), message.GetReceiverAdresses(MessageTO.PROTOCOL_EMAILCC), message.Title, message.Text, message.TextFormat == MessageTO.MessageTextFormat.Html);
         } catch(Exception ex) {
            var finalException = ex;
            if(finalException.InnerException != null) {
               finalException = finalException.InnerException;
            }
            throw new BackupException(ErrorMessageResources.BackupException_Notification_FailedToSendMail, ServiceErrorMessageResources.BackupException_Notification_Location, message.Sender, message.GetReceiverAdressesAsString(MessageTO.PROTOCOL_EMAIL), null, finalException);
         } finally {
            mailHelper.Dispose();
         }
      }

      /// <summary>
      /// Guarded by lock(this) in both SendMessage and RetrieveMessagesByProtocol.
      /// </summary>
      private readonly IList<MessageTO> notificationQueue = new List<MessageTO>();

      /// <summary>
      /// Returns copies holding only the matching addresses of the protocol, filtered
      /// case-insensitively to receiverAddress when one is given. With remove set, those receivers
      /// are stripped from the queued message, and a message left with no receivers leaves the
      /// queue. Example: a message with receivers under protocols P and Q stays queued after P is
      /// retrieved, and is removed once Q is retrieved too.
      /// </summary>
      public IList<MessageTO> RetrieveMessagesByProtocol([NotNull] string protocol, string receiverAddress = null, bool remove = true)
      {
         ArgumentChecker.CheckNotNull(protocol, nameof(protocol));

         var result = new List<MessageTO>();

         IList<MessageTO> communicationMessages;

         lock(this) {
            communicationMessages = notificationQueue
               .Select(m => {
                                  var array = m.GetReceiverAdresses(protocol);
                                  if (receiverAddress != null) {
                                     array = array.Where(a => a.Equals(receiverAddress, StringComparison.OrdinalIgnoreCase)).ToArray();
                                  }
                                  if(array.Length > 0) {
                                     var copy = m.CopyToAddresses(protocol, array);
                                     if(remove) {
                                        m.RemoveReceiversByProtocol(protocol, receiverAddress);
                                        if (m.Receivers.Length < 1) {
                                           result.Add(m);
                                        }
                                     }
                                     return copy;
                                  }
                                  // Messages with no matching address yield null and are filtered
                                  // out, so they are neither copied nor changed.
                                  return null;
                               })
               .Where(e => e != null)
               .ToList();

            // Without removal the queue is left unchanged.
            if(!remove) return communicationMessages;
            foreach(var communicationMessage in result) {
               notificationQueue.Remove(communicationMessage);
            }
         }
         return communicationMessages;
      }
   }
}
