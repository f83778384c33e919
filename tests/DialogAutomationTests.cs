using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation;
using BravoTro.MigrationAssistant.Helpers.Automation;
using BravoTro.MigrationAssistant.Helpers.Automation.Dialogs;
using CYDATIA.Client.Events.Model;
using GALLANIX.RALDEZO.EventManagement;
using Ninject;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BravoTro.MigrationAssistant.Helpers: pop-up dialogs put on the UI Automation stand-in's desktop, found and handled by the
    /// IDialogSearchHelper the Helpers module binds.
    /// </summary>
    public class DialogAutomationTests : IDisposable
    {
        public class RecordingHandler : IEventHandler<IClientAuditEvent>
        {
            public static readonly List<IClientAuditEvent> Handled = new List<IClientAuditEvent>();

            public void HandleEvent(IClientAuditEvent @event)
            {
                Handled.Add(@event);
            }
        }

        private readonly IKernel _kernel = new StandardKernel(new GALLANIX.RALDEZO.EventManagement.NinjectModule(), new BravoTro.MigrationAssistant.Helpers.NinjectModule());
        private readonly List<AutomationElement> _windows = new List<AutomationElement>();

        public DialogAutomationTests()
        {
            _kernel.Bind<IEventHandler>().To<RecordingHandler>();
        }

        public void Dispose()
        {
            _windows.ForEach(window => window.Remove());
        }

        private AutomationElement PutOnDesktop(string name, string className, params AutomationElement[] controls)
        {
            var window = new AutomationElement(ControlType.Window, name, className).Add(controls);
            AutomationElement.RootElement.Add(window);
            _windows.Add(window);
            return window;
        }

        private IEnumerable<IDialog> FindAndHandle()
        {
            return _kernel.Get<IDialogSearchHelper>().FindAndHandlePopupDialogs("ann@example.com", "s3cret");
        }

        [Fact]
        public void ACredentialsWindowIsFilledAndSubmitted()
        {
            var password = new AutomationElement(ControlType.Edit, "Password") { IsPassword = true };
            var window = PutOnDesktop("Connect to mail.example.com", "#32770", new AutomationElement(ControlType.Text, "Enter password"),
                new AutomationElement(ControlType.Edit, "User name"), password, new AutomationElement(ControlType.Button, "&OK"));

            Assert.IsType<OfficeEnterCredentials>(Assert.Single(FindAndHandle()));

            Assert.Equal("s3cret", password.Value);
            Assert.Equal(new[] { "SetValue 'User name'", "SetValue 'Password'", "Invoke '&OK'" }, window.Actions);
            Assert.Contains(RecordingHandler.Handled.OfType<CydatiaClientAutomationAuditEvent>(),
                audit => audit.WindowName == "Connect to mail.example.com" && audit.IsCredentialDialog && audit.SuccessfullyInvoked);
        }

        [Fact]
        public void TheHigherPriorityDialogIsHandledFirst()
        {
            PutOnDesktop("Sign in", "#32770", new AutomationElement(ControlType.Text, "Enter password"),
                new AutomationElement(ControlType.Edit, "Password") { IsPassword = true }, new AutomationElement(ControlType.Button, "OK"));
            var activation = PutOnDesktop("Microsoft Office Activation Wizard", "NUIDialog");

            var handled = FindAndHandle().ToList();

            Assert.Equal(new[] { typeof(MicrosoftActivation), typeof(OfficeEnterCredentials) }, handled.Select(dialog => dialog.GetType()));
            Assert.Equal(new[] { "Close 'Microsoft Office Activation Wizard'" }, activation.Actions);
        }

        [Fact]
        public void NoWindowGivesNothingAndAWindowNoDialogMatchesIsLeftAlone()
        {
            Assert.Empty(FindAndHandle());

            // Outlook's profile chooser, but not in an OUTLOOK process.
            var window = PutOnDesktop("Choose Profile", "#32770", new AutomationElement(ControlType.Button, "OK"));

            Assert.Empty(FindAndHandle());
            Assert.Empty(window.Actions);
        }
    }
}
