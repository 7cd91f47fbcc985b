/*
 * Turns configured buttons into outgoing email through an SMTP client, and keeps one optional
 * default message that is retried until it goes out. A button press takes that button's configured
 * values as a string array and puts it on a queue, and queueDequeued sends each array through
 * sendMessage. ApplyConfigurationItems copies server, sender and recipient settings into the
 * client, records notes for invalid input, and checks the server login only when those settings
 * changed. Button setup finishes only when no notes were recorded. The default message,
 * deferredMessage, shares the same queue and is guarded by isDeferring under locker, so at most
 * one copy is queued at a time.
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections;

namespace SOLNOTEC.SDK.Email
{
    public class Extension : CPLLCSDKExtension
    {
        #region Declarations

        CPLLCSDKDeviceButtonList buttons;
        SOLNOTECSmtp smtp;
        /// <summary>
        /// Holds button value arrays so each reaches queueDequeued through the queue rather than
        /// being sent directly from buttonPressed.
        /// </summary>
        PCQueue<string[]> queue;

        string from = string.Empty;
        string fromName = string.Empty;
        /// <summary>
        /// The sender and default recipients are filled by applySettings; to is used whenever a
        /// message parses no recipients of its own.
        /// </summary>
        List<string> to = new List<string>();
        /// <summary>
        /// Joined server settings from the last check that need not be repeated; applySettings
        /// compares against it to skip an unchanged server.
        /// </summary>
        string lastSettings = string.Empty;

        private readonly object locker = new object();
        /// <summary>
        /// Set by the first prepareDeferred call and never cleared in this class, so the default
        /// message is built at most once.
        /// </summary>
        bool isDeferredPrepared;
        /// <summary>
        /// The pending default message; queueDequeued recognises it by reference, not by content,
        /// so a button with identical values is still treated as an ordinary message.
        /// </summary>
        string[] deferredMessage;
        /// <summary>
        /// True while deferredMessage sits in the queue; it is read and set under locker so
        /// enqueueDeferred cannot enqueue it twice.
        /// </summary>
        bool isDeferring;
        SOLNOTECTimer deferTimer;
        /// <summary>
        /// Counts scheduled retries; startDeferring stops creating timers once it passes 60.
        /// </summary>
        int deferCount;
        #endregion

        /// <summary>
        /// Creates the client and queue before the button list so callbacks registered on the
        /// buttons find them in place; any exception goes to onException and the constructor still
        /// returns.
        /// </summary>
        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, CreateDevice(), CreateDeviceSettings(), "SOLNOTEC.SDK.Email.Extension")
        {
            try
            {
                onConsole?.Invoke($"{Name}:constructor:{isTesting}");

                smtp = new SOLNOTECSmtp();
                // Client logging stays off unless testing; debuggingChanged switches it later.
                smtp.onConsole = isTesting ? toConsole : null;
                smtp.onException = this.onException;

                queue = new PCQueue<string[]>("SOLNOTEC.SDK.Email.Extension", ThreadPriority.Normal, 100);
                queue.onDequeued = queueDequeued;
                queue.onException = this.onException;

                buttons = new CPLLCSDKDeviceButtonList(this, (SOLNOTECListButtonsDevice)Device, "Message", 10);
                buttons.onConsole = this.toConsole;
                buttons.onException = this.onException;
                buttons.Parameters = new[]
                {
                    "Title",
                    "From",
                    "Subject",
                    "Body",
                    "Priority",
                    "To"
                };
                buttons.Example = "Title|From|Subject|Body|Priority|To";
                buttons.addAttributes = addAttributes;
                buttons.onButtonPressed = buttonPressed;
                buttons.establishAttributes(ApplyConfigurationItems);
                buttons.establishProperties();
                buttons.Link();
            }
            catch (Exception ex)
            {
                this.onException($"{Name}:Extension:{ex.Message}", ex);
            }
        }

        #region Actions

        /// <summary>
        /// Stops the retry timer before the queue and client that enqueueDeferred and sending use,
        /// then releases the buttons and finally the base.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"{Name}:Dispose");

            deferTimer?.Dispose();
            queue?.Dispose();
            smtp?.Dispose();
            buttons?.Dispose();

            base.Dispose();
        }
        #endregion

        #region Methods

        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke($"{Name}:debuggingChanged:{on}");

            if (smtp != null)
                smtp.onConsole = on ? toConsole : null;
        }

        /// <summary>
        /// Choices for the Secure list, with the first as default; applySettings passes the chosen
        /// text to ParseSecurity.
        /// </summary>
        static readonly string[] secureTypes = { "Auto", "None", "STARTTLS", "TLS" };
        static SOLNOTECListButtonsDevice CreateDevice()
        {
            return new SOLNOTECListButtonsDevice
            {
                Name = "SOLNOTEC.SDK.Email.Extension",
                URL = "[\"https://vendor.example/communication-devices/email\"]"
            };
        }

        static CPLLCSDKDeviceSettings CreateDeviceSettings()
        {
            return new CPLLCSDKDeviceSettings
            {
                isExtension = true,
                licenseKey = "YOUR-LICENSE-KEY",
                licenseBundle = "YOUR-LICENSE-BUNDLE",
                isDevice = false,
                useSaveState = false,

                isTcp = true,
                defHost = string.Empty,
                defPort = 587,
                hasLogin = true,
                loginRequired = false,
                defUsername = string.Empty,
                defPassword = string.Empty,

                coverType = "standard",
                uiTitle = "SOLNOTEC.SDK.Email.Extension",
                iconClose = "SOLNOTEC.SDK.Email.Extension",
                promptScreen = true,
                promptClick = false,
                promptFields = false,
                promptPin = true,
                promptAuto = false,
                promptFeedback = false,
                promptTileOnly = false,
                promptPolling = false,
                promptIcons = true,
                defClick = false,
                defFeedback = false,
                defHome = false,
                defRoom = true,
                defTileOnly = false
            };
        }

        void addAttributes()
        {
            onConsole?.Invoke($"{Name}:addAttributes");

            nd.addList("Secure", "Secure", "System", secureTypes[0], secureTypes, true);

            nd.addString("From", "From", "System", string.Empty, false, false);
            nd.addString("From Name", "From Name", "System", string.Empty, false, false);
            nd.addString("To", "To", "System", string.Empty, true, false);
            nd.addBoolean("Prompt When Needed", "Prompt When Needed", "System", false, false, false);

            // prepareDeferred reads three values from here and uses them, in order, as subject,
            // body and priority of the default message.
            nd.addParameters("Defaults", "Defaults", new[] { "Subject", "Body", "Priority" }, "Newsletter|Us|SOLNOTEC|Alert!", string.Empty, false);
        }

        void buttonPressed(int id)
        {
            onConsole?.Invoke($"{Name}:buttonPressed:{id}");

            // The whole value array for this button is queued; when TryEnqueue refuses it, the
            // press is only logged and the message is dropped.
            if (!queue.TryEnqueue(buttons.getValues(id)))
                onConsole?.Invoke($"{Name}:buttonPressed:{id}:queue:full");
        }

        void queueDequeued(string[] message)
        {
            onConsole?.Invoke($"{Name}:queueDequeued:{message[0]}");

            // Reference comparison: only the exact array stored in deferredMessage counts as the
            // default message.
            bool deferred = message == deferredMessage;
            if (deferred)
            {
                lock (locker)
                {
                    // Cleared before sending so that a retry scheduled after a failure below can
                    // enqueue it again.
                    isDeferring = false;
                }
            }

            // There are three outcomes: the default went out and is dropped; it failed and a timed
            // retry is scheduled; or an ordinary message succeeded while a default is pending, so
            // the default is queued at once instead of waiting for the timer.
            bool passed = sendMessage(message);

            if (deferred && passed)
            {
                deferredMessage = null;
            }
            else if (deferred)
            {
                startDeferring();
            }
            else if (passed && deferredMessage != null)
            {
                enqueueDeferred();
            }
        }

        /// <summary>
        /// Maps array positions to the email: 0 is the title, 2 the subject, 3 the body, 4 the
        /// priority and 5 the recipients. For example {"Alarm","","","","high"} has no position 5,
        /// so value returns empty and, when no address is parsed, the configured list is used;
        /// subject and body both become "Alarm" and priority is 1.
        /// </summary>
        bool sendMessage(string[] message)
        {
            onConsole?.Invoke($"{Name}:sendMessage:{string.Join("|", message)}");

            // Email
            string title = value(message, 0);
            string subject = value(message, 2);
            string body = value(message, 3);
            List<string> to = SOLNOTECSmtp.ParseAddresses(value(message, 5));
            if (to.Count == 0)
                to = this.to;

            bool success = smtp.Send(new SOLNOTECSmtpMessage
            {
                From = this.from,
                FromName = (this.fromName.Length > 0) ? this.fromName : "Crestron",
                To = to,
                Subject = (subject.Length > 0) ? subject : title,
                Body = (body.Length > 0) ? body : title,
                Priority = parsePriority(value(message,4))
            });
            // Read right after Send so the logged reason belongs to this attempt.
            string lastError = smtp.lastError;
            onConsole?.Invoke($"{Name}:sendMessage:{title}:{(success ? "success" : $"failed: {lastError}")}");

            // Log Failures
            if (!success)
                onErrorLog($"{Name}:Failed to send message with subject {title} because: {lastError}");

            return success;
        }

        /// <summary>
        /// Builds the default message from Defaults only when Prompt When Needed is on, using Name
        /// for the title and as the body fallback, then tries to queue it.
        /// </summary>
        private void prepareDeferred()
        {
            onConsole?.Invoke($"{Name}:prepareDeferred:{isDeferredPrepared}");
            if (isDeferredPrepared) return;
            isDeferredPrepared = true;

            // The flag is already set when this returns, so turning the option on later does not
            // build a message in this class.
            if (nd.getBool("Prompt When Needed") == false) return;

            string[] defaults = nd.getParameters("Defaults", 3);
            string subject = defaults[0].Length > 0 ? defaults[0] : "Crestron";
            string body = defaults[1].Length > 0 ? defaults[1] : $"{Name}!";
            // Same layout sendMessage reads: title, a slot sendMessage never reads, subject, body,
            // priority, and an empty recipient slot so the configured list applies.
            deferredMessage = new[] { $"{Name} | SMTP", string.Empty, subject, body, defaults[2], string.Empty };
            enqueueDeferred();
        }

        /// <summary>
        /// Called by prepareDeferred, by a successful ordinary send and by the retry timer; it
        /// queues the default only when one is pending and not already queued, and isDeferring
        /// records whether the enqueue succeeded.
        /// </summary>
        void enqueueDeferred()
        {
            onConsole?.Invoke($"{Name}:enqueueDeferred");
            lock (locker)
            {
                if (deferredMessage == null || isDeferring) return;
                isDeferring = queue.TryEnqueue(deferredMessage);
            }
        }

        void startDeferring()
        {
            onConsole?.Invoke($"{Name}:startDeferring:{deferCount}");
            // Any earlier timer is disposed first so only one retry is scheduled at a time.
            deferTimer?.Dispose();
            // The count is never reset here, so after 60 failed retries no timer is created and
            // the default waits until an ordinary send succeeds.
            if (++deferCount > 60)
                return;
            deferTimer = new SOLNOTECTimer(enqueueDeferred, 60, false, false);
        }

        /// <summary>
        /// Case-insensitive: "High" or "2" give 1, "low" or "5" give -1, and anything else,
        /// including "3" or empty, gives 0.
        /// </summary>
        int parsePriority(string t)
        {
            onConsole?.Invoke($"{Name}:parsePriority:{t}");
            switch (t.ToLowerInvariant())
            {
                case "1": case "2": case "high": case "max": case "urgent": return 1;
                case "4": case "5": case "min": case "low": return -1;
            }
            return 0;
        }

        /// <summary>
        /// Out-of-range positions and null entries both become empty strings, and text is trimmed,
        /// so value(new[]{" a "}, 3) is "" and value(new[]{" a "}, 0) is "a".
        /// </summary>
        static string value(string[] t, int i)
        {
            if (i >= t.Length) return string.Empty;
            return (t[i] ?? string.Empty).Trim();
        }
        #endregion

        #region Standard Device Sections

        /// <summary>
        /// Ignores the Message step. For other steps the base applies the values first and
        /// applySettings may then record notes. Only when none exist are the buttons rebuilt, the
        /// definition republished and the default message prepared. The result comes from
        /// handleApplyConfigurationItemsReturn even after a caught exception.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke($"{Name}:ApplyConfigurationItems:{action}:{stepId}");

                if (stepId == "Message") return null;

                base.ApplyConfigurationItems(action, stepId, values);

                if (eDict.Count == 0)
                    applySettings();

                // Checked again because applySettings may have added notes.
                if (eDict.Count == 0)
                {
                    buttons.RetrieveAttributes();
                    buttons.establishActions();
                    buttons.establishEvents();
                    buttons.handleInitialization();

                    RaiseDefinitionChangedEvent();

                    onEnd();
                    prepareDeferred();

                    onConsole?.Invoke($"{Name}:ApplyConfigurationItems:{stepId}");
                }
            }
            catch (Exception ex)
            {
                onException($"{Name}:ApplyConfigurationItems:{ex.Message}", ex);
            }

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Copies the server fields into the client, falling back to the default port when the stored
        /// port is zero or negative, and uses the SMTP username as sender when From is blank.
        /// </summary>
        void applySettings()
        {
            onConsole?.Invoke($"{Name}:applySettings");

            smtp.Host = (nd.getString("SMTP Server") ?? string.Empty).Trim();
            smtp.Port = (int)nd.getLong("SMTP Port");
            smtp.Username = (nd.getString("SMTP Username") ?? string.Empty).Trim();
            smtp.Password = nd.getString("SMTP Password") ?? string.Empty;
            smtp.Security = SOLNOTECSmtp.ParseSecurity(nd.getString("Secure"));
            
            if (smtp.Port <= 0)
                smtp.Port = settings.defPort;

            string from = (nd.getString("From") ?? string.Empty).Trim();
            this.from = from.Length > 0 ? from : smtp.Username;
            fromName = (nd.getString("From Name") ?? string.Empty).Trim();
            to = SOLNOTECSmtp.ParseAddresses(nd.getString("To"));

            // Validations
            if (nd.wasReceived("To") && !SOLNOTECSmtp.IsValidAddress(this.from))
            {
                // Validation runs only when To was received; the first failed check records one
                // note and returns, which also skips the server check. The note text depends on
                // whether a sender was typed or fell back to the username.
                addNote("From", (from.Length > 0) ? "Please use valid formatting for each email address..." : "Please specify an email address...");
                return;
            }
            else if (nd.wasReceived("To") && (to.Count == 0 || to.Exists(o => !SOLNOTECSmtp.IsValidAddress(o))))
            {
                // A blank list or any malformed address in it gets this note.
                addNote("To", "Please specify the recipients as a semicolon-separated list of valid email addresses...");
                return;
            }

            // Check the server only when its settings changed
            string currSettings = $"{smtp.Host}|{smtp.Port}|{smtp.Security}|{smtp.Username}|{smtp.Password}";
            // No server check happens unless SMTP Server was received and the joined host, port,
            // security, username and password differ from the last remembered set.
            if (!nd.wasReceived("SMTP Server") || currSettings == lastSettings) return;
            
            if (smtp.Check(4, 5))
            {
                lastSettings = currSettings;
            }
            else
            {
                string lastError = smtp.lastError;
                // A refused login leaves lastSettings unchanged, so the same settings are checked
                // again on the next apply. Other errors remember the settings so a failing check
                // is not repeated, and both cases are written to the error log.
                if (smtp.loginRefused)
                    invalidUsernamePassword();
                else
                {
                    lastSettings = currSettings;
                    onConsole?.Invoke($"{Name}:Settings: Error Lite: {lastError}");
                }
                onErrorLog($"{Name}:smtp:{lastError}");
            }
        }

        void addNote(string item, string message)
        {
            onConsole?.Invoke($"{Name}:addNote:{item}:{message}");
            // Keeps only the first note per field, so a later message for the same field is
            // ignored.
            if (!eDict.ContainsKey(item))
                eDict.Add(item, message);
        }
        #endregion

        #region Methods
        public override void onInitialize()
        {
            onConsole?.Invoke($"{Name}:onInitialize");
            buttons.updateUIInitialize();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke($"{Name}:onUpdate");
            buttons.updateUI();
        }
        #endregion
    }
}
