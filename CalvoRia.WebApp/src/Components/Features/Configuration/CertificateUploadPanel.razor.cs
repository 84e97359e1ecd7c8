/*
 * Drives a card that shows the installed device certificate and walks the user through installing
 * or replacing one. A single _state value decides which block RenderBody draws, and the event
 * handlers move it between states. A PFX upload, or a PEM certificate plus key assembled into PFX
 * bytes, is held in _pendingPfxBytes. It is unlocked by TryAutoUnlockAsync or a typed password
 * through TryLoadCert, checked by EnterReview, and written out by ConfirmUpload. ConfirmUpload
 * stores the file, tries an OS store import, saves settings one at a time, then reloads through
 * LoadInstalledCertAsync and raises OnCertificateChanged. Pending bytes, passwords and PEM text
 * are shared across handlers and cleared by Reset, CancelReplace and a finished confirm.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Infrastructure.Certificates;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.WebApp.Services;
using CalvoRia.WebApp.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace CalvoRia.WebApp.Components.Features.Configuration;

public class CertificateUploadPanel : ComponentBase
{
    /// <summary>
    /// The same constant feeds both the visible code box and CopyInstallCommand, so what the user
    /// sees and what lands on the clipboard can't differ.
    /// </summary>
    private const string HardenedInstallCommand = "calvoria-config.exe install-cert \"C:\\path\\to\\device.pfx\"";

    /// <summary>
    /// Each value selects its own block in RenderBody. Installed also adds the Replace button in
    /// the header. NoCert and Replacing both show the PEM section, and NoCert and Installed both
    /// show the hardened install box.
    /// </summary>
    private enum PanelState
    {
        NoCert,
        Installed,
        Processing,
        PasswordRequired,
        Review,
        Error,
        Replacing
    }

    [Inject] private ILogger<CertificateUploadPanel> Logger { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ToastService Toast { get; set; } = default!;
    /// <summary>
    /// Supplies the file existence check, the default path, byte storage, subject parsing for the
    /// device id, and the OS store import.
    /// </summary>
    [Inject] private CertificateStorageService CertStorageService { get; set; } = default!;
    /// <summary>
    /// Used only by LoadInstalledCertAsync, which passes it the configured thumbprint, password,
    /// store name and file path and gets back a result that may hold an error.
    /// </summary>
    [Inject] private FdmsCertificateService CertificateService { get; set; } = default!;
    /// <summary>
    /// TryUnprotect turns stored password settings back into plain text; every caller here falls
    /// back to the raw stored value when it returns false.
    /// </summary>
    [Inject] private ISecretProtectionService SecretProtectionService { get; set; } = default!;
    [Inject] private IConfigurationRepository ConfigRepository { get; set; } = default!;
    [Inject] private IConfigurationManagementService ConfigService { get; set; } = default!;

    /// <summary>
    /// Invoked after a successful confirm, only once LoadInstalledCertAsync has refreshed
    /// _certInfo, so a parent reacting to it sees the panel already updated.
    /// </summary>
    [Parameter] public EventCallback OnCertificateChanged { get; set; }

    /// <summary>
    /// Header and Body are instance methods cast to RenderFragment, so the Card calls them on each
    /// render and they read the current _state rather than a snapshot.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Header", (RenderFragment)RenderHeader);
        builder.AddComponentParameter(2, "Body", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        // Sequence numbers in these builders are fixed literals tied to source position, which
        // Blazor's diffing relies on; new elements need new constant numbers, never computed ones.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center justify-between gap-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-center gap-2");
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Name", "shield-check");
        builder.AddComponentParameter(6, "Size", 18);
        builder.AddComponentParameter(7, "Class", "text-accent");
        builder.CloseComponent();
        builder.AddMarkupContent(8, "<h2 class=\"text-sm font-semibold text-text\">Device Certificate</h2>");
        builder.CloseElement();
        // The Replace button exists only in Installed, so a replace can't be started while an
        // upload is being processed or reviewed.
        if (_state == PanelState.Installed)
        {
            builder.OpenComponent<Button>(9);
            builder.AddComponentParameter(10, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(11, "Size", Button.ButtonSize.Sm);
            builder.AddComponentParameter(12, "LeadingIcon", "upload");
            // StartReplace only switches state and keeps _certInfo, which is what lets
            // CancelReplace return to Installed.
            builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartReplace));
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Replace Certificate")));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        // This hidden marker is emitted only when the renderer is interactive; during static
        // prerendering it is absent and the file inputs and buttons would not yet respond, so its
        // data-testid signals readiness.
        if (RendererInfo.IsInteractive)
        {
            builder.AddMarkupContent(0, "<span data-testid=\"panel-interactive\" class=\"hidden\"></span>");
        }

        if (_state == PanelState.NoCert)
        {
            builder.OpenComponent<Alert>(1);
            builder.AddComponentParameter(2, "Variant", Alert.AlertVariant.Warning);
            builder.AddComponentParameter(3, "Title", "No device certificate");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b =>
                b.AddContent(0, "A valid PFX certificate is required for FDMS communication.")));
            builder.CloseComponent();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "mt-3");
            builder.AddMarkupContent(7, "<label class=\"mb-1 block text-xs font-medium uppercase tracking-wide text-text-muted\">Upload PFX Certificate (max 100 KB)</label>");
            // The accept filter only narrows the browser's file picker; the 100 KB cap is enforced
            // in HandleFileSelected, both on the reported size and on the read stream.
            builder.OpenComponent<InputFile>(8);
            builder.AddComponentParameter(9, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileSelected));
            builder.AddComponentParameter(10, "accept", ".pfx,.p12");
            builder.AddComponentParameter(11, "data-testid", "pfx-input");
            builder.AddComponentParameter(12, "class", "block w-full text-sm text-text file:mr-3 file:rounded-md file:border file:border-border file:bg-surface-raised file:px-3 file:py-1.5 file:text-sm file:font-medium file:text-text hover:file:bg-border-muted");
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Needs a non-null _certInfo as well; LoadInstalledCertAsync sets it on every path that
        // reaches Installed.
        if (_state == PanelState.Installed && _certInfo != null)
        {
            // Copied to a local so the Grid's child lambda, which runs later, renders this record
            // even if _certInfo is replaced before then.
            var info = _certInfo;
            builder.OpenComponent<Grid>(13);
            builder.AddComponentParameter(14, "Columns", 1);
            builder.AddComponentParameter(15, "ColumnsMd", (int?)2);
            builder.AddComponentParameter(16, "Gap", Grid.GridGap.Md);
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenElement(0, "div");
                b.AddMarkupContent(1, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Subject</p>");
                b.OpenElement(2, "p");
                b.AddAttribute(3, "class", "mt-0.5 text-sm text-text");
                b.AddContent(4, info.Subject);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(5, "div");
                b.AddMarkupContent(6, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Thumbprint</p>");
                b.OpenElement(7, "p");
                b.AddAttribute(8, "class", "mt-0.5 font-mono text-xs text-text");
                // A 40-character hex thumbprint shows as its first 20 characters followed by
                // "...", while one of 20 characters or fewer is shown whole.
                b.AddContent(9, info.Thumbprint.Length > 20 ? info.Thumbprint.Substring(0, 20) + "..." : info.Thumbprint);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(10, "div");
                b.AddMarkupContent(11, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Expires</p>");
                b.OpenElement(12, "p");
                b.AddAttribute(13, "class", "mt-0.5 text-sm text-text");
                b.AddContent(14, info.Expiry.ToString("yyyy-MM-dd"));
                // The badge shows when expiry is less than 30 days from now. That includes
                // already-expired certificates and the DateTime.MinValue fallback from
                // LoadInstalledCertAsync, which renders as 0001-01-01 with the badge.
                if (info.Expiry < DateTime.UtcNow.AddDays(30))
                {
                    b.OpenComponent<Badge>(15);
                    b.AddComponentParameter(16, "Variant", Badge.BadgeVariant.Warning);
                    b.AddComponentParameter(17, "Size", Badge.BadgeSize.Sm);
                    b.AddComponentParameter(18, "Class", "ml-2");
                    b.AddComponentParameter(19, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Expiring Soon")));
                    b.CloseComponent();
                }
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(20, "div");
                b.AddMarkupContent(21, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Private Key</p>");
                b.OpenElement(22, "p");
                b.AddAttribute(23, "class", "mt-0.5 text-sm text-text");
                // The fallback built when the certificate can't be opened sets HasPrivateKey to
                // false, so that case always shows Missing.
                b.AddContent(24, info.HasPrivateKey ? "Present" : "Missing");
                b.CloseElement();
                b.CloseElement();

                // The row is omitted when no device id could be parsed from the subject, and also
                // in the config-only fallback, which sets DeviceId to null.
                if (info.DeviceId.HasValue)
                {
                    b.OpenElement(25, "div");
                    b.AddMarkupContent(26, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Device ID</p>");
                    b.OpenElement(27, "p");
                    b.AddAttribute(28, "class", "mt-0.5 text-sm text-text");
                    b.AddContent(29, info.DeviceId.Value);
                    b.CloseElement();
                    b.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        // The spinner is visible only if a render happens while the state is Processing, which
        // HandleFileSelected forces with StateHasChanged before its awaited unlock.
        if (_state == PanelState.Processing)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "flex items-center gap-2 py-1");
            builder.OpenComponent<Spinner>(20);
            builder.AddComponentParameter(21, "Size", Spinner.SpinnerSize.Md);
            builder.CloseComponent();
            builder.AddMarkupContent(22, "<span class=\"text-sm\">Validating certificate...</span>");
            builder.CloseElement();
        }

        if (_state == PanelState.PasswordRequired)
        {
            // The alert appears only after a wrong typed password; TryAutoUnlockAsync clears
            // _errorMessage on entering this state, so the first prompt has none.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "mb-3");
                builder.OpenComponent<Alert>(25);
                builder.AddComponentParameter(26, "Variant", Alert.AlertVariant.Danger);
                builder.AddComponentParameter(27, "Title", "Error");
                builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(b => b.AddContent(0, _errorMessage)));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "mb-3");
            builder.AddMarkupContent(31, "<label class=\"mb-1 block text-xs font-medium uppercase tracking-wide text-text-muted\">Certificate Password</label>");
            builder.OpenElement(32, "input");
            builder.AddAttribute(33, "type", "password");
            builder.AddAttribute(34, "class", "h-9 w-full rounded-md border border-border bg-surface px-3 text-sm text-text placeholder:text-text-faint focus:outline-none focus:ring-2 focus:ring-ring");
            builder.AddAttribute(35, "placeholder", "Enter certificate password");
            builder.AddAttribute(36, "data-testid", "cert-password-input");
            builder.AddAttribute(37, "value", BindConverter.FormatValue(_enteredPassword));
            // The value attribute, an oninput binder and SetUpdatesAttributeName together make
            // two-way binding that updates on each keystroke, so the Unlock button's Disabled flag
            // is recomputed as the user types.
            builder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _enteredPassword = value, _enteredPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // The wording matches TryAutoUnlockAsync, which reaches this state only after both the
            // configured default password and no password failed to open the file.
            builder.AddMarkupContent(39, "<p class=\"mt-1 text-xs text-text-muted\">The certificate could not be opened with the default password.</p>");
            builder.CloseElement();

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "flex gap-2");
            builder.OpenComponent<Button>(42);
            builder.AddComponentParameter(43, "Variant", Button.ButtonVariant.Primary);
            builder.AddComponentParameter(44, "Size", Button.ButtonSize.Sm);
            // Disabled for null, empty or whitespace-only input, so TryEnteredPassword is never
            // reached with a blank password from this button.
            builder.AddComponentParameter(45, "Disabled", string.IsNullOrWhiteSpace(_enteredPassword));
            builder.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TryEnteredPassword));
            builder.AddComponentParameter(47, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Unlock")));
            builder.CloseComponent();
            builder.OpenComponent<Button>(48);
            builder.AddComponentParameter(49, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(50, "Size", Button.ButtonSize.Sm);
            builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            builder.AddComponentParameter(52, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // EnterReview sets _reviewInfo and the Review state together, so the null check only
        // matters if the two are ever changed separately.
        if (_state == PanelState.Review && _reviewInfo != null)
        {
            // Captured locally for the same reason as info above: the Grid lambdas run after this
            // method returns.
            var review = _reviewInfo;
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "mb-4");
            builder.AddMarkupContent(55, "<h3 class=\"mb-3 text-sm font-semibold text-text\">Certificate Details</h3>");
            builder.OpenComponent<Grid>(56);
            builder.AddComponentParameter(57, "Columns", 1);
            builder.AddComponentParameter(58, "ColumnsMd", (int?)2);
            builder.AddComponentParameter(59, "Gap", Grid.GridGap.Md);
            builder.AddComponentParameter(60, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenElement(0, "div");
                b.AddMarkupContent(1, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Subject</p>");
                b.OpenElement(2, "p");
                b.AddAttribute(3, "class", "mt-0.5 text-sm text-text");
                b.AddContent(4, review.Subject);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(5, "div");
                b.AddMarkupContent(6, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Thumbprint</p>");
                b.OpenElement(7, "p");
                b.AddAttribute(8, "class", "mt-0.5 font-mono text-xs text-text");
                // Same truncation as the installed view, so a reviewed certificate and the
                // installed one can be compared by the first 20 characters.
                b.AddContent(9, review.Thumbprint.Length > 20 ? review.Thumbprint.Substring(0, 20) + "..." : review.Thumbprint);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(10, "div");
                b.AddMarkupContent(11, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Expires</p>");
                b.OpenElement(12, "p");
                b.AddAttribute(13, "class", "mt-0.5 text-sm text-text");
                b.AddContent(14, review.Expiry.ToString("yyyy-MM-dd"));
                if (review.Expiry < DateTime.UtcNow.AddDays(30))
                {
                    b.OpenComponent<Badge>(15);
                    b.AddComponentParameter(16, "Variant", Badge.BadgeVariant.Warning);
                    b.AddComponentParameter(17, "Size", Badge.BadgeSize.Sm);
                    b.AddComponentParameter(18, "Class", "ml-2");
                    b.AddComponentParameter(19, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Expiring Soon")));
                    b.CloseComponent();
                }
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(20, "div");
                b.AddMarkupContent(21, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Private Key</p>");
                b.OpenElement(22, "p");
                b.AddAttribute(23, "class", "mt-0.5 text-sm text-text");
                b.AddContent(24, review.HasPrivateKey ? "Present" : "Missing");
                b.CloseElement();
                // The review grid has no Device ID row; the parsed id instead seeds the editable
                // Device ID field below.
                b.CloseElement();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(61, "<h3 class=\"mb-3 mt-4 text-sm font-semibold text-text\">Device Settings</h3>");
            builder.OpenComponent<Grid>(62);
            builder.AddComponentParameter(63, "Columns", 1);
            builder.AddComponentParameter(64, "ColumnsMd", (int?)3);
            builder.AddComponentParameter(65, "Gap", Grid.GridGap.Md);
            builder.AddComponentParameter(66, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenElement(0, "div");
                b.AddMarkupContent(1, "<label class=\"mb-1 block text-xs font-medium uppercase tracking-wide text-text-muted\">Device ID</label>");
                b.OpenElement(2, "input");
                b.AddAttribute(3, "type", "number");
                b.AddAttribute(4, "class", "h-9 w-full rounded-md border border-border bg-surface px-3 text-sm text-text focus:outline-none focus:ring-2 focus:ring-ring");
                b.AddAttribute(5, "min", "1");
                // Bound with the invariant culture on change. The min attribute only guides the
                // browser; ConfirmUpload saves DeviceId only when it is above zero, so the 0 set
                // when the subject held no id means nothing is saved.
                b.AddAttribute(6, "value", BindConverter.FormatValue(_reviewDeviceId, CultureInfo.InvariantCulture));
                b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _reviewDeviceId = value, _reviewDeviceId, CultureInfo.InvariantCulture));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(8, "div");
                b.AddMarkupContent(9, "<label class=\"mb-1 block text-xs font-medium uppercase tracking-wide text-text-muted\">Device Name</label>");
                b.OpenElement(10, "input");
                b.AddAttribute(11, "type", "text");
                b.AddAttribute(12, "class", "h-9 w-full rounded-md border border-border bg-surface px-3 text-sm text-text focus:outline-none focus:ring-2 focus:ring-ring");
                b.AddAttribute(13, "value", BindConverter.FormatValue(_reviewDeviceName));
                // Device name and model version update on change rather than per keystroke;
                // ConfirmUpload skips either one when it is null or whitespace.
                b.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _reviewDeviceName = value, _reviewDeviceName));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(15, "div");
                b.AddMarkupContent(16, "<label class=\"mb-1 block text-xs font-medium uppercase tracking-wide text-text-muted\">Model Version</label>");
                b.OpenElement(17, "input");
                b.AddAttribute(18, "type", "text");
                b.AddAttribute(19, "class", "h-9 w-full rounded-md border border-border bg-surface px-3 text-sm text-text focus:outline-none focus:ring-2 focus:ring-ring");
                b.AddAttribute(20, "value", BindConverter.FormatValue(_reviewModelVersion));
                b.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _reviewModelVersion = value, _reviewModelVersion));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(_errorMessage))
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "mb-3");
                builder.OpenComponent<Alert>(69);
                builder.AddComponentParameter(70, "Variant", Alert.AlertVariant.Danger);
                builder.AddComponentParameter(71, "Title", "Error");
                builder.AddComponentParameter(72, "ChildContent", (RenderFragment)(b => b.AddContent(0, _errorMessage)));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "flex gap-2");
            builder.OpenComponent<Button>(75);
            builder.AddComponentParameter(76, "Variant", Button.ButtonVariant.Primary);
            builder.AddComponentParameter(77, "Size", Button.ButtonSize.Sm);
            builder.AddComponentParameter(78, "LeadingIcon", "check");
            // While _isConfirming is true the confirm button shows its loading state and the
            // Cancel button is disabled, so Reset can't clear the pending bytes during the save
            // loop.
            builder.AddComponentParameter(79, "Loading", _isConfirming);
            builder.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmUpload));
            builder.AddComponentParameter(81, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Confirm & Save")));
            builder.CloseComponent();
            builder.OpenComponent<Button>(82);
            builder.AddComponentParameter(83, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(84, "Size", Button.ButtonSize.Sm);
            builder.AddComponentParameter(85, "Disabled", _isConfirming);
            builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            builder.AddComponentParameter(87, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Try Again calls Reset, which returns to Installed when _certInfo is set and to NoCert
        // otherwise, dropping every pending upload value.
        if (_state == PanelState.Error)
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "mb-3");
            builder.OpenComponent<Alert>(90);
            builder.AddComponentParameter(91, "Variant", Alert.AlertVariant.Danger);
            builder.AddComponentParameter(92, "Title", "Error");
            builder.AddComponentParameter(93, "ChildContent", (RenderFragment)(b => b.AddContent(0, _errorMessage)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<Button>(94);
            builder.AddComponentParameter(95, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(96, "Size", Button.ButtonSize.Sm);
            builder.AddComponentParameter(97, "LeadingIcon", "arrow-clockwise");
            builder.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            builder.AddComponentParameter(99, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Try Again")));
            builder.CloseComponent();
        }

        if (_state == PanelState.Replacing)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "mb-3");
            builder.AddMarkupContent(102, "<label class=\"mb-1 block text-xs font-medium uppercase tracking-wide text-text-muted\">Upload Replacement PFX Certificate (max 100 KB)</label>");
            builder.OpenComponent<InputFile>(103);
            // Bound to the same handler as the NoCert input, so a replacement goes through the
            // same unlock, review and confirm path as a first install.
            builder.AddComponentParameter(104, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileSelected));
            builder.AddComponentParameter(105, "accept", ".pfx,.p12");
            builder.AddComponentParameter(106, "data-testid", "pfx-input");
            builder.AddComponentParameter(107, "class", "block w-full text-sm text-text file:mr-3 file:rounded-md file:border file:border-border file:bg-surface-raised file:px-3 file:py-1.5 file:text-sm file:font-medium file:text-text hover:file:bg-border-muted");
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<Button>(108);
            builder.AddComponentParameter(109, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(110, "Size", Button.ButtonSize.Sm);
            builder.AddComponentParameter(111, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelReplace));
            builder.AddComponentParameter(112, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
            builder.CloseComponent();
        }

        // The PEM fields stay bound across renders, so a certificate file and a key file may be
        // picked in either order before assembling.
        if (_state == PanelState.NoCert || _state == PanelState.Replacing)
        {
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "mt-4 border-t border-border pt-3");
            builder.AddMarkupContent(115, "<p class=\"mb-2 text-xs font-medium uppercase tracking-wide text-text-muted\">Or provide separate cert + key (PEM)</p>");
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "grid gap-2");

            builder.OpenElement(118, "div");
            builder.AddMarkupContent(119, "<label class=\"mb-1 block text-xs text-text-muted\">Certificate (.pem / .cer / .crt)</label>");
            builder.OpenComponent<InputFile>(120);
            builder.AddComponentParameter(121, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleCertPemSelected));
            builder.AddComponentParameter(122, "accept", ".pem,.cer,.crt");
            builder.AddComponentParameter(123, "data-testid", "pem-cert-input");
            builder.AddComponentParameter(124, "class", "block w-full text-sm text-text file:mr-3 file:rounded-md file:border file:border-border file:bg-surface-raised file:px-3 file:py-1.5 file:text-sm file:font-medium file:text-text hover:file:bg-border-muted");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(125, "div");
            builder.AddMarkupContent(126, "<label class=\"mb-1 block text-xs text-text-muted\">Private key (.pem / .key)</label>");
            builder.OpenComponent<InputFile>(127);
            builder.AddComponentParameter(128, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleKeyPemSelected));
            builder.AddComponentParameter(129, "accept", ".pem,.key");
            builder.AddComponentParameter(130, "data-testid", "pem-key-input");
            builder.AddComponentParameter(131, "class", "block w-full text-sm text-text file:mr-3 file:rounded-md file:border file:border-border file:bg-surface-raised file:px-3 file:py-1.5 file:text-sm file:font-medium file:text-text hover:file:bg-border-muted");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(132, "div");
            builder.AddMarkupContent(133, "<label class=\"mb-1 block text-xs text-text-muted\">Key passphrase (only if the key is encrypted)</label>");
            builder.OpenElement(134, "input");
            builder.AddAttribute(135, "type", "password");
            builder.AddAttribute(136, "class", "h-9 w-full rounded-md border border-border bg-surface px-3 text-sm text-text placeholder:text-text-faint focus:outline-none focus:ring-2 focus:ring-ring");
            builder.AddAttribute(137, "placeholder", "Leave blank for an unencrypted key");
            builder.AddAttribute(138, "data-testid", "pem-passphrase-input");
            builder.AddAttribute(139, "value", BindConverter.FormatValue(_keyPassphrase));
            // Updated per keystroke like the PFX password; AssembleFromPem passes it through even
            // when null, for an unencrypted key.
            builder.AddAttribute(140, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _keyPassphrase = value, _keyPassphrase));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(141, "div");
            builder.OpenComponent<Button>(142);
            builder.AddComponentParameter(143, "Variant", Button.ButtonVariant.Primary);
            builder.AddComponentParameter(144, "Size", Button.ButtonSize.Sm);
            // Enabled only when both the certificate and key text are non-blank; the passphrase is
            // optional.
            builder.AddComponentParameter(145, "Disabled", string.IsNullOrWhiteSpace(_pendingCertPem) || string.IsNullOrWhiteSpace(_pendingKeyPem));
            builder.AddComponentParameter(146, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AssembleFromPem));
            builder.AddComponentParameter(147, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Assemble & Review")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Hidden while an upload is processing, awaiting a password, in review, in error or
        // replacing, so the box appears only in the two resting states.
        if (_state == PanelState.NoCert || _state == PanelState.Installed)
        {
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "mt-4 border-t border-border pt-3");
            builder.AddMarkupContent(150, "<p class=\"text-xs font-medium uppercase tracking-wide text-text-muted\">Hardened install</p>");
            builder.AddMarkupContent(151, "<p class=\"mt-1 text-sm text-text-muted\">Uploading here imports the key for this service account only. To place it in the machine store as a non-exportable key — and grant the service access to it — run this from an administrator terminal on this machine:</p>");
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "mt-2 flex items-center gap-2");
            builder.OpenElement(154, "code");
            builder.AddAttribute(155, "class", "flex-1 overflow-x-auto rounded-md border border-border bg-surface-raised px-3 py-2 font-mono text-xs text-text");
            // AddContent writes text, not markup, so the quotes and backslashes in the command
            // render literally.
            builder.AddContent(156, HardenedInstallCommand);
            builder.CloseElement();
            builder.OpenElement(157, "span");
            builder.AddAttribute(158, "data-testid", "copy-install-cert-command");
            builder.OpenComponent<Button>(159);
            builder.AddComponentParameter(160, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(161, "Size", Button.ButtonSize.Sm);
            builder.AddComponentParameter(162, "LeadingIcon", "copy");
            builder.AddComponentParameter(163, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyInstallCommand));
            builder.AddComponentParameter(164, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Copy")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(165, "<p class=\"mt-1 text-xs text-text-muted\">Also available from the Start Menu: Contoso Software &rsaquo; CalvoRia &rsaquo; Install Device Certificate.</p>");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Calls the browser clipboard API through JS interop; only a JSException is caught, and it is
    /// reported as an info toast rather than an error.
    /// </summary>
    private async Task CopyInstallCommand()
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", HardenedInstallCommand);
            Toast.Success("Command copied to the clipboard.");
        }
        catch (JSException)
        {
            // No clipboard API in this context (e.g. a non-HTTPS page); the command is still
            // visible and selectable in the box above.
            Toast.Info("Could not access the clipboard — copy the command manually.");
        }
    }

    /// <summary>
    /// Starts as NoCert; if OnInitializedAsync's load awaits, Blazor renders once with this value
    /// before the real state is known.
    /// </summary>
    private PanelState _state = PanelState.NoCert;
    /// <summary>
    /// The installed certificate's details. Whether it is null decides where Reset and
    /// CancelReplace return, Installed or NoCert.
    /// </summary>
    private CertInfo? _certInfo;

    // Upload / password state
    private CertInfo? _reviewInfo;
    /// <summary>
    /// Device name and model version typed during review; EnterReview resets both to empty for each
    /// new candidate.
    /// </summary>
    private string? _reviewDeviceName = string.Empty;
    private string? _reviewModelVersion = string.Empty;
    /// <summary>
    /// The candidate PFX bytes. Null means no upload is in progress, and TryAutoUnlockAsync,
    /// TryEnteredPassword, EnterReview and ConfirmUpload each stop early on null.
    /// </summary>
    private byte[]? _pendingPfxBytes;
    /// <summary>
    /// The password that opened _pendingPfxBytes; null means the file opened without one, and
    /// ConfirmUpload reuses it to reopen and import the file.
    /// </summary>
    private string? _resolvedPassword;
    /// <summary>
    /// Text of the password field, moved into _resolvedPassword on success and cleared by every
    /// reset path.
    /// </summary>
    private string? _enteredPassword;
    /// <summary>
    /// Shared by all error alerts; each handler clears it when it starts so an old message doesn't
    /// carry into a new attempt.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// True only for the duration of ConfirmUpload, reset in its finally block.
    /// </summary>
    private bool _isConfirming;

    // Replace (existing certificate) state
    private string? _pendingCertPem;
    /// <summary>
    /// Raw text read from the chosen key file, kept until assembly or a reset; no parsing happens
    /// before AssembleFromPem.
    /// </summary>
    private string? _pendingKeyPem;
    /// <summary>
    /// Passphrase for an encrypted PEM key; null or blank is passed as is for an unencrypted key.
    /// </summary>
    private string? _keyPassphrase;
    /// <summary>
    /// Device id edited in review; 0 stands for none and is never saved.
    /// </summary>
    private int _reviewDeviceId;

    protected override async Task OnInitializedAsync()
    {
        // Loading runs before the first interactive use, so the panel opens in Installed when a
        // certificate is readable or configured.
        await LoadInstalledCertAsync();
    }

    /// <summary>
    /// Resolves the installed certificate's password from DeviceCertificatePassword first and falls
    /// back to DefaultCertificatePassword only when the first is absent. Each value is unprotected
    /// when possible and used raw otherwise, before the certificate is opened for display.
    /// </summary>
    private async Task LoadInstalledCertAsync()
    {
        // The existence check comes first, so with no certificate file the panel shows NoCert
        // without reading any settings.
        if (!CertStorageService.CertificateExists())
        {
            _state = PanelState.NoCert;
            _certInfo = null;
            return;
        }

        try
        {
            string certPath = CertStorageService.GetDefaultCertificatePath();
            
            var passwordSetting = await ConfigRepository
                .GetSettingAsync(FdmsConfigurationKeys.GetFullKey("DeviceCertificatePassword"));

            string? resolvedPassword = null;
            if (passwordSetting?.Value != null)
            {
                // A value that fails to unprotect is taken as plain text, so a password stored
                // unprotected still works.
                if (!SecretProtectionService.TryUnprotect(
                    passwordSetting.Value, out string? decrypted))
                {
                    decrypted = passwordSetting.Value;
                }
                resolvedPassword = decrypted;
            }

            // An empty-string device password counts as set, since only a null value moves on to
            // the default password.
            if (resolvedPassword == null)
            {
                var defaultPasswordSetting = await ConfigRepository
                    .GetSettingAsync(FdmsConfigurationKeys.GetFullKey("DefaultCertificatePassword"));
                
                if (defaultPasswordSetting?.Value != null)
                {
                    if (!SecretProtectionService.TryUnprotect(
                        defaultPasswordSetting.Value, out string? decrypted))
                    {
                        decrypted = defaultPasswordSetting.Value;
                    }
                    resolvedPassword = decrypted;
                }
            }

            // Read as the server reads it: the store entry when there is one, else the file. The
            // certificate is opened only to read its metadata and is disposed at the end of the
            // try block.
            var thumbprintSetting = await ConfigRepository
                .GetSettingAsync(FdmsConfigurationKeys.GetFullKey("DeviceCertificateThumbprint"));
            var storeSetting = await ConfigRepository
                .GetSettingAsync(FdmsConfigurationKeys.GetFullKey("DeviceCertificateStore"));
            // An absent or empty DeviceCertificateStore setting falls back to "CurrentUser", and
            // certPath is passed along with the thumbprint.
            var loaded = CertificateService.LoadCertificate(thumbprintSetting?.Value, resolvedPassword,
                string.IsNullOrEmpty(storeSetting?.Value) ? "CurrentUser" : storeSetting.Value, certPath);
            // A failed load is turned into an exception so the catch below handles it the same way
            // as any other read failure.
            if (loaded.IsError)
                throw new InvalidOperationException(loaded.FirstError.Description);
            using var cert = loaded.Value;

            // The device id is parsed from the certificate's simple subject name, the same way
            // EnterReview does for a new upload.
            _certInfo = new CertInfo(
                Subject: cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                Thumbprint: cert.Thumbprint,
                Expiry: cert.NotAfter,
                HasPrivateKey: cert.HasPrivateKey,
                DeviceId: CertStorageService.ExtractDeviceIdFromSubject(
                    cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false)));

            _state = PanelState.Installed;
        }
        catch (Exception)
        {
            // Try to show basic info from config even if we can't read the cert
            var thumbprintSetting = await ConfigRepository
                .GetSettingAsync(FdmsConfigurationKeys.GetFullKey("DeviceCertificateThumbprint"));
            // A configured thumbprint alone keeps the panel Installed. Subject shows "Unknown",
            // Expiry is DateTime.MinValue (rendered as 0001-01-01 with the Expiring Soon badge),
            // and Private Key shows Missing; with no thumbprint setting the panel falls back to
            // NoCert.
            if (thumbprintSetting?.Value != null)
            {
                _certInfo = new CertInfo(
                    Subject: "Unknown",
                    Thumbprint: thumbprintSetting.Value,
                    Expiry: DateTime.MinValue,
                    HasPrivateKey: false,
                    DeviceId: null);
                _state = PanelState.Installed;
            }
            else
            {
                _state = PanelState.NoCert;
                _certInfo = null;
            }
        }
    }

    /// <summary>
    /// Clears the previous attempt's bytes, passwords and message before anything else, so an early
    /// return can't leave an older upload pending.
    /// </summary>
    private async Task HandleFileSelected(InputFileChangeEventArgs e)
    {
        _errorMessage = null;
        _pendingPfxBytes = null;
        _resolvedPassword = null;
        _enteredPassword = null;

        var file = e.File;
        // Uses the size the browser reports: a 102,401-byte file goes straight to Error without
        // being read, and a 102,400-byte file is accepted.
        if (file.Size > 102_400) // 100 KB
        {
            _errorMessage = "The selected file exceeds the 100 KB limit.";
            _state = PanelState.Error;
            return;
        }

        try
        {
            using var ms = new MemoryStream();
            // The stream limit enforces the same 102,400 bytes while reading; a read that goes
            // past it throws and is reported through the catch below.
            await file.OpenReadStream(maxAllowedSize: 102_400).CopyToAsync(ms);
            _pendingPfxBytes = ms.ToArray();
        }
        catch (Exception ex)
        {
            _errorMessage = $"Failed to read file: {ex.Message}";
            _state = PanelState.Error;
            return;
        }

        _state = PanelState.Processing;
        // Forces a render of the spinner before the awaited settings lookup in TryAutoUnlockAsync.
        StateHasChanged();

        await TryAutoUnlockAsync();
    }

    /// <summary>
    /// Tries, in order, the configured default password, then no password, and only then asks the
    /// user; the first success goes to EnterReview with _resolvedPassword recording what worked.
    /// </summary>
    private async Task TryAutoUnlockAsync()
    {
        if (_pendingPfxBytes == null)
            return;

        string? defaultPassword = null;
        var defaultPasswordSetting = await ConfigRepository
            .GetSettingAsync(FdmsConfigurationKeys.GetFullKey("DefaultCertificatePassword"));
        if (defaultPasswordSetting?.Value != null)
        {
            if (!SecretProtectionService.TryUnprotect(
                defaultPasswordSetting.Value, out string? decrypted))
            {
                decrypted = defaultPasswordSetting.Value;
            }
            defaultPassword = decrypted;
        }

        // A default password that is configured but wrong falls through to the passwordless
        // attempt rather than straight to the prompt.
        if (defaultPassword != null && TryLoadCert(_pendingPfxBytes, defaultPassword, out var info))
        {
            _resolvedPassword = defaultPassword;
            EnterReview(info!);
            return;
        }

        // Covers PFX files with no password; _resolvedPassword stays null, so ConfirmUpload later
        // saves no password for a file-only install.
        if (TryLoadCert(_pendingPfxBytes, null, out var infoWithoutPassword))
        {
            _resolvedPassword = null;
            EnterReview(infoWithoutPassword!);
            return;
        }

        _state = PanelState.PasswordRequired;
        // The prompt starts with no alert; only TryEnteredPassword sets a message in this state.
        _errorMessage = null;
    }

    /// <summary>
    /// Synchronous retry with the typed password; the pending bytes stay in place on failure, so
    /// the user can try again without uploading the file a second time.
    /// </summary>
    private void TryEnteredPassword()
    {
        if (_pendingPfxBytes == null) return;

        _state = PanelState.Processing;
        StateHasChanged();

        // Only on success is the typed value moved into _resolvedPassword and the field cleared.
        if (TryLoadCert(_pendingPfxBytes, _enteredPassword, out var info))
        {
            _resolvedPassword = _enteredPassword;
            _enteredPassword = null;
            EnterReview(info!);
        }
        else
        {
            _errorMessage = "Incorrect password. Please try again.";
            _state = PanelState.PasswordRequired;
        }
    }

    /// <summary>
    /// Opens the PKCS#12 bytes only to read metadata and disposes the certificate at once. Any
    /// exception, such as a wrong password or bytes that aren't a PFX, becomes false, so callers
    /// can't tell why it failed.
    /// </summary>
    private static bool TryLoadCert(byte[] bytes, string? password, out CertInfo? info)
    {
        info = null;
        try
        {
            // The same loader and flags are used again in ConfirmUpload, so a password accepted
            // here also opens the file there.
            using var cert = X509CertificateLoader.LoadPkcs12(
                bytes, password, X509KeyStorageFlags.DefaultKeySet);
            var subject = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            info = new CertInfo(
                Subject: subject,
                Thumbprint: cert.Thumbprint,
                Expiry: cert.NotAfter,
                HasPrivateKey: cert.HasPrivateKey,
                DeviceId: null); // Will be extracted in EnterReview with CertStorageService
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects a certificate without a private key, then one whose expiry is already past, before
    /// anything enters review; on success it parses the device id and resets the editable fields.
    /// </summary>
    private void EnterReview(CertInfo rawInfo)
    {
        if (_pendingPfxBytes == null)
            return;

        if (!rawInfo.HasPrivateKey)
        {
            _errorMessage = "Certificate does not contain a private key.";
            _state = PanelState.Error;
            return;
        }

        // Only already-expired certificates are rejected; one expiring within 30 days passes and
        // just shows the Expiring Soon badge.
        if (rawInfo.Expiry < DateTime.UtcNow)
        {
            _errorMessage =
                $"Certificate expired on {rawInfo.Expiry:yyyy-MM-dd}. " +
                "Please upload a valid certificate.";
            _state = PanelState.Error;
            return;
        }

        // The parsed id goes into the review record and prefills the Device ID field; when nothing
        // is parsed the field starts at 0.
        var extractedDeviceId = CertStorageService.ExtractDeviceIdFromSubject(rawInfo.Subject);
        _reviewInfo = rawInfo with { DeviceId = extractedDeviceId };
        _reviewDeviceId = extractedDeviceId ?? 0;
        // Name and model version are reset for each candidate, so values typed for an earlier
        // upload aren't saved with a new one.
        _reviewDeviceName = string.Empty;
        _reviewModelVersion = string.Empty;
        _errorMessage = null;
        _state = PanelState.Review;
    }

    /// <summary>
    /// Saves the reviewed certificate. It stores the bytes, reopens them to read the thumbprint,
    /// tries an OS store import, builds the settings list, saves it in order, clears pending data
    /// and reloads the display.
    /// </summary>
    private async Task ConfirmUpload()
    {
        if (_pendingPfxBytes == null || _reviewInfo == null)
            return;

        _isConfirming = true;
        _errorMessage = null;

        try
        {
            // The file is stored before anything is saved to settings, and the returned path
            // becomes DeviceCertificateFilePath.
            var path = await CertStorageService.StoreAsync(_pendingPfxBytes);
            
            string thumbprint;
            using (var cert = X509CertificateLoader.LoadPkcs12(
                _pendingPfxBytes, _resolvedPassword, X509KeyStorageFlags.DefaultKeySet))
            {
                thumbprint = cert.Thumbprint;
            }

            // Settings are saved in list order, so an entry appended later for the same key is
            // saved after an earlier one.
            var settings = new List<(string Key, string Value)>
            {
                (FdmsConfigurationKeys.GetFullKey("DeviceCertificateFilePath"), path),
                (FdmsConfigurationKeys.GetFullKey("DeviceCertificateThumbprint"), thumbprint)
            };

            // Import into the OS certificate store and point the server at that store
            // entry instead of the PFX file. Best-effort: if it fails the store location
            // is simply absent and the server falls back to the file.
            var importedIntoStore = false;
            try
            {
                // On success the store's thumbprint is appended after the file thumbprint, so it
                // is the last value saved for DeviceCertificateThumbprint, and the store location
                // is saved as text.
                var (storeThumbprint, storeLocation) = CertStorageService.ImportToStore(
                    _pendingPfxBytes, _resolvedPassword);
                settings.Add((FdmsConfigurationKeys.GetFullKey("DeviceCertificateThumbprint"), storeThumbprint));
                settings.Add((FdmsConfigurationKeys.GetFullKey("DeviceCertificateStore"), storeLocation.ToString()));
                importedIntoStore = true;
            }
            catch (Exception storeEx)
            {
                Logger.LogWarning(storeEx, "Could not import certificate into the OS store; using the PFX file fallback");
            }

            // An id of 0 (none parsed and none typed) or a negative one entered in the field adds
            // no DeviceId entry.
            if (_reviewDeviceId > 0)
            {
                settings.Add((FdmsConfigurationKeys.GetFullKey("DeviceId"), _reviewDeviceId.ToString()));
            }
            if (!string.IsNullOrWhiteSpace(_reviewDeviceName))
            {
                settings.Add((FdmsConfigurationKeys.GetFullKey("DeviceName"), _reviewDeviceName));
            }
            if (!string.IsNullOrWhiteSpace(_reviewModelVersion))
            {
                settings.Add((FdmsConfigurationKeys.GetFullKey("DeviceModelVersionNo"), _reviewModelVersion));
            }

            // The OS store import is keyed by thumbprint and needs no password, so the
            // stored secret is cleared to avoid a stale one lingering; the PFX-file
            // fallback still has a password and keeps it.
            var passwordKey = FdmsConfigurationKeys.GetFullKey("DeviceCertificatePassword");
            // A store import saves an empty password. A file-only install saves the resolved
            // password when it has one, and with no password no entry is added, so any earlier
            // stored value is left as it was.
            if (importedIntoStore)
            {
                settings.Add((passwordKey, string.Empty));
            }
            else if (!string.IsNullOrEmpty(_resolvedPassword))
            {
                settings.Add((passwordKey, _resolvedPassword));
            }

            // Stops at the first failed save: keys earlier in the list remain saved, and this
            // return skips the clearing of pending data below.
            foreach (var (key, value) in settings)
            {
                var (success, errorMessage) = await ConfigService.SaveSettingAsync(key, value);
                if (!success)
                {
                    _errorMessage = $"Failed to save setting '{key}': {errorMessage}";
                    _state = PanelState.Error;
                    return;
                }
            }

            // Clear password from memory
            _pendingPfxBytes = null;
            _resolvedPassword = null;
            _enteredPassword = null;
            _pendingCertPem = null;
            _pendingKeyPem = null;
            _keyPassphrase = null;

            Toast.Success("Certificate installed successfully. Restart the JobHost service to apply the new certificate.");

            // Reloading reads the just-saved settings back through LoadInstalledCertAsync, so the
            // panel shows what the server will read before the parent is told.
            await LoadInstalledCertAsync();
            await OnCertificateChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            // Covers storage, reopen, save and reload errors, and exceptions from the parent's
            // callback; the bytes and passwords are dropped, so a retry needs a fresh upload.
            _errorMessage = $"Failed to install certificate: {ex.Message}";
            _state = PanelState.Error;

            // Clear sensitive data
            _pendingPfxBytes = null;
            _resolvedPassword = null;
            _enteredPassword = null;
        }
        finally
        {
            // Runs on every exit, including the early return after a failed save, so the buttons
            // never stay stuck in loading.
            _isConfirming = false;
        }
    }

    /// <summary>
    /// Keeps _certInfo, so the installed details come back if the user cancels.
    /// </summary>
    private void StartReplace()
    {
        _state = PanelState.Replacing;
        _errorMessage = null;
    }

    /// <summary>
    /// Drops any PFX bytes and passwords from a replacement attempt but leaves the PEM text and
    /// passphrase fields as they were.
    /// </summary>
    private void CancelReplace()
    {
        _state = _certInfo != null ? PanelState.Installed : PanelState.NoCert;
        _errorMessage = null;
        _pendingPfxBytes = null;
        _resolvedPassword = null;
        _enteredPassword = null;
    }

    /// <summary>
    /// Clears every pending value, including the PEM fields and the review record, then returns to
    /// Installed or NoCert based on _certInfo.
    /// </summary>
    private void Reset()
    {
        _pendingPfxBytes = null;
        _resolvedPassword = null;
        _enteredPassword = null;
        _pendingCertPem = null;
        _pendingKeyPem = null;
        _keyPassphrase = null;
        _errorMessage = null;
        _reviewInfo = null;
        _state = _certInfo != null ? PanelState.Installed : PanelState.NoCert;
    }

    /// <summary>
    /// Stores the certificate text without validating it; on success the state is unchanged, so the
    /// PEM section stays visible for the key file, and a read failure goes to Error.
    /// </summary>
    private async Task HandleCertPemSelected(InputFileChangeEventArgs e)
    {
        _errorMessage = null;
        try
        {
            _pendingCertPem = await ReadTextAsync(e.File);
        }
        catch (Exception ex)
        {
            _errorMessage = $"Failed to read certificate file: {ex.Message}";
            _state = PanelState.Error;
        }
    }

    /// <summary>
    /// Same pattern as the certificate file; the key text is checked only when AssembleFromPem
    /// runs.
    /// </summary>
    private async Task HandleKeyPemSelected(InputFileChangeEventArgs e)
    {
        _errorMessage = null;
        try
        {
            _pendingKeyPem = await ReadTextAsync(e.File);
        }
        catch (Exception ex)
        {
            _errorMessage = $"Failed to read key file: {ex.Message}";
            _state = PanelState.Error;
        }
    }

    private static async Task<string> ReadTextAsync(IBrowserFile file)
    {
        // 100 * 1024 is the same 102,400-byte limit as the PFX upload; a larger file throws while
        // reading, and the calling handler turns that into an Error state.
        using var reader = new StreamReader(file.OpenReadStream(maxAllowedSize: 100 * 1024));
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// Builds PFX bytes from the PEM pair through a static helper, then reopens them with
    /// TryLoadCert to get metadata, so from here on a PEM install follows the same review and
    /// confirm path as a PFX upload.
    /// </summary>
    private void AssembleFromPem()
    {
        if (string.IsNullOrWhiteSpace(_pendingCertPem) || string.IsNullOrWhiteSpace(_pendingKeyPem))
            return;

        _state = PanelState.Processing;
        StateHasChanged();

        try
        {
            var (pfx, password) = CertificateStorageService.AssemblePfxFromPem(
                _pendingCertPem, _pendingKeyPem, _keyPassphrase);

            // The bytes and password from assembly are stored before the test open, so
            // ConfirmUpload later stores and imports these assembled bytes with this password.
            _pendingPfxBytes = pfx;
            _resolvedPassword = password;

            // A failed reopen goes to Error rather than the password prompt, since the password
            // came from assembly and not from the user.
            if (!TryLoadCert(pfx, password, out var info))
            {
                _errorMessage = "The assembled certificate could not be opened.";
                _state = PanelState.Error;
                return;
            }
            EnterReview(info!);
        }
        catch (Exception ex)
        {
            // Any assembly failure, a bad passphrase included, lands in Error with a hint about
            // the passphrase; Try Again then clears the PEM fields, so both files must be chosen
            // again.
            _errorMessage =
                $"Could not assemble a certificate from the PEM files: {ex.Message}. " +
                "If the private key is encrypted, enter its passphrase and try again.";
            _state = PanelState.Error;
        }
    }

    /// <summary>
    /// Immutable details for display and checks. EnterReview uses a with expression to fill
    /// DeviceId, since TryLoadCert always leaves it null.
    /// </summary>
    private record CertInfo(
        string Subject,
        string Thumbprint,
        DateTime Expiry,
        bool HasPrivateKey,
        int? DeviceId);
}
