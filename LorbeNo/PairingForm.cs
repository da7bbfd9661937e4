/*
 * A non-resizable dark dialog walks the PC through sign-in and pairing by showing the state of a
 * LoginFlow. Button clicks call the flow or the sign-in and sign-out delegates through Guard,
 * which turns exceptions into a status message. When the flow raises Changed, ShowState runs on
 * the UI thread. It chooses the visible controls from State, Qr, Code and Busy, refreshes texts
 * and the QR image, and Relayout stacks those controls and resizes the window to fit the screen.
 * On close, the handler is detached and the images are disposed.
 */
using System.Drawing.Drawing2D;
using QRCoder;

namespace LorbeNo;

public sealed class PairingForm : Form
{
    private readonly LoginFlow flow;
    private readonly bool appleAvailable;
    private readonly Label title = new();
    private readonly Label subtitle = new();
    private readonly Label status = new();
    private readonly Label note = new();
    private readonly PictureBox picture = new();
    /// <summary>
    /// Holds the controls that the latest ShowState marked visible, so RelayoutShown can lay them
    /// out again after a status change without reading the flow again.
    /// </summary>
    private readonly HashSet<Control> shown = [];
    private readonly Button google = new();
    private readonly Button apple = new();
    private readonly Button copy = new();
    private readonly Button copyCode = new();
    private readonly Button makeCode = new();
    private readonly Button renew = new();
    private readonly Button signOut = new();
    /// <summary>
    /// Both boxes are read-only but focusable, so the user can select and copy the code or link
    /// text.
    /// </summary>
    private readonly TextBox codeBox = ReadOnlyTextBox();
    private readonly TextBox qrBox = ReadOnlyTextBox();
    internal PairingForm(
        LoginFlow flow,
        bool appleAvailable,
        Func<string, Task> signIn,
        Func<Task> signOutRequested)
    {
        this.flow = flow;
        this.appleAvailable = appleAvailable;
        Text = L10n.Text("このPCに接続 · OL RemoteWindow");
        ClientSize = new Size(480, 620);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScroll = true;
        BackColor = Color.FromArgb(17, 23, 35);
        ForeColor = Color.White;
        Font = new Font("Yu Gothic UI", 11);
        Icon = TrayApplication.CreateTrayIcon();
        foreach (var label in new[] { title, subtitle, status, note }) label.AutoSize = false;
        title.Font = new Font("Yu Gothic UI", 21, FontStyle.Bold);
        title.Location = new Point(32, 28); title.Size = new Size(420, 48);
        subtitle.Location = new Point(32, 84); subtitle.Size = new Size(420, 52);
        picture.SizeMode = PictureBoxSizeMode.Zoom;
        picture.BackColor = Color.White;
        picture.Size = new Size(288, 288);
        Style(google, L10n.Text("Googleでサインイン"));
        Style(apple, L10n.Text("Appleでサインイン"));
        Style(copy, L10n.Text("参加リンクをコピー"));
        Style(copyCode, L10n.Text("参加コードをコピー"));
        Style(makeCode, L10n.Text("参加コードを作る"));
        Style(renew, L10n.Text("新しいQRコードを作る"));
        Style(signOut, L10n.Text("サインアウト"));
        status.Size = new Size(420, 28);
        status.ForeColor = Color.FromArgb(255, 190, 120);
        note.Size = new Size(420, 28);
        note.TextAlign = ContentAlignment.MiddleCenter;
        note.ForeColor = Color.FromArgb(169, 182, 204);
        // The provider name is passed to the signIn delegate, and Guard shows any failure in the
        // status label instead of letting it escape the async event handler.
        google.Click += async (_, _) => await Guard(() => signIn("google"));
        apple.Click += async (_, _) => await Guard(() => signIn("apple"));
        // Does nothing while the flow has no link. The changed caption returns to its original
        // text only when ShowState next renders the NotAdmitted state.
        copy.Click += (_, _) =>
        {
            var link = flow.Qr;
            if (link is null) return;
            Clipboard.SetText(link);
            copy.Text = L10n.Text("コピーしました");
        };
        renew.Click += async (_, _) => await Guard(flow.RenewAsync);
        // The button stays disabled for the whole request, so a second click cannot start another
        // one. The finally block clears the status only when a code arrived, so a failure message
        // from Guard stays visible.
        makeCode.Click += async (_, _) =>
        {
            makeCode.Enabled = false;
            status.Text = L10n.Text("参加コードを作っています。ブラウザに表示されたサインインの確認を完了してください。");
            RelayoutShown();
            try { await Guard(flow.MakeCodeAsync); }
            finally
            {
                makeCode.Enabled = true;
                if (flow.Code is not null) status.Text = "";
                RelayoutShown();
            }
        };
        copyCode.Click += (_, _) =>
        {
            var code = flow.Code;
            if (code is null) return;
            Clipboard.SetText(code);
            copyCode.Text = L10n.Text("コピーしました");
        };
        signOut.Click += async (_, _) => await Guard(signOutRequested);
        Controls.AddRange([
            title,
            subtitle,
            picture,
            qrBox,
            renew,
            makeCode,
            codeBox,
            google,
            apple,
            copyCode,
            copy,
            signOut,
            status,
            note
        ]);
        // Subscribes after all controls exist, then ShowState renders the current state once.
        flow.Changed += OnChanged;
        // Detaching the handler stops the flow from calling into a closed form. The QR bitmap and
        // the icon created above belong to this form and are disposed here.
        FormClosed += (_, _) =>
        {
            flow.Changed -= OnChanged;
            picture.Image?.Dispose();
            Icon?.Dispose();
        };
        ShowState();
    }

    private static void Style(Button button, string text)
    {
        button.Text = text;
        button.Size = new Size(288, 44);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.FromArgb(98, 221, 185);
        button.ForeColor = Color.FromArgb(17, 35, 34);
    }

    private static TextBox ReadOnlyTextBox()
    {
        return new TextBox
        {
            ReadOnly = true,
            Multiline = true,
            WordWrap = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(28, 37, 54),
            ForeColor = Color.White,
            Font = new Font("Consolas", 10),
            Width = 288,
            TabStop = true
        };
    }

    /// <summary>
    /// Any exception except OutOfMemoryException is caught. A LoginBillingException is shown
    /// through its Code and any other through its Message, then the layout is redone because the
    /// status height may grow.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        try { await action(); }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            status.Text = L10n.Failure(failure is Jallevan.LoginBilling.Desktop.LoginBillingException known ? known.Code : failure.Message);
            RelayoutShown();
        }
    }

    /// <summary>
    /// Sets the vertical order of the stacked controls. Status and note are left out because
    /// Relayout places them after the stack.
    /// </summary>
    private Control[] Order => [picture, qrBox, renew, makeCode, codeBox, google, apple, copyCode, copy, signOut];

    private void RelayoutShown() => Relayout(Order.Where(shown.Contains));

    /// <summary>
    /// Changed may be raised off the UI thread, so ShowState is posted with BeginInvoke. An
    /// ObjectDisposedException is ignored in case the form is disposed between the check and the
    /// post.
    /// </summary>
    private void OnChanged()
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(ShowState); } catch (ObjectDisposedException) { }
        }
        else ShowState();
    }

    private void ShowState()
    {
        var state = flow.State;
        shown.Clear();
        void Show(Control control, bool visible)
        {
            control.Visible = visible;
            if (visible) shown.Add(control);
        }
        // Example: NotAdmitted with Qr set and Code null shows picture, qrBox, makeCode, copy and
        // signOut. The renew button appears only when there is no Qr and the flow is not busy.
        Show(google, state == LoginState.SignedOut);
        Show(apple, state == LoginState.SignedOut && appleAvailable);
        Show(picture, state == LoginState.NotAdmitted && flow.Qr is not null);
        Show(qrBox, state == LoginState.NotAdmitted && flow.Qr is not null);
        Show(renew, state == LoginState.NotAdmitted && flow.Qr is null && !flow.Busy);
        Show(makeCode, state == LoginState.NotAdmitted && flow.Qr is not null && flow.Code is null);
        Show(codeBox, state == LoginState.NotAdmitted && flow.Code is not null);
        Show(copyCode, state == LoginState.NotAdmitted && flow.Code is not null);
        Show(copy, state == LoginState.NotAdmitted && flow.Qr is not null);
        Show(signOut, state != LoginState.SignedOut);
        switch (state)
        {
            case LoginState.SignedOut:
                title.Text = L10n.Text("OL RemoteWindowにサインイン");
                subtitle.Text = L10n.Text("スマートフォンと同じAppleまたはGoogleのアカウントでサインインしてください。サインインの確認はこのPCの中だけで行い、サーバーには送りません。");
                note.Text = "";
                break;
            case LoginState.NotAdmitted:
                title.Text = L10n.Text("このPCに接続する");
                subtitle.Text = L10n.Text("OL RemoteWindowのアプリでQRコードを読み取ってください。スマートフォンとこのPCは同じネットワークにつないでください。");
                note.Text = L10n.Text("接続後は、この画面を閉じて使えます。");
                copy.Text = L10n.Text("参加リンクをコピー");
                copyCode.Text = L10n.Text("参加コードをコピー");
                makeCode.Text = L10n.Text("参加コードを作る");
                renew.Text = L10n.Text("新しいQRコードを作る");
                // The QR image is regenerated on every pass, but the text box is written only when
                // the link changes. Select(0, 0) clears the highlight on the new text.
                if (flow.Qr is { } link)
                {
                    ShowQr(link);
                    if (qrBox.Text != link)
                    {
                        qrBox.Text = link;
                        qrBox.Select(0, 0);
                    }
                }
                if (flow.Code is { } code && codeBox.Text != code)
                {
                    codeBox.Text = code;
                    codeBox.Select(0, 0);
                }
                break;
            default:
                title.Text = L10n.Text("接続できます");
                subtitle.Text = L10n.Text("このPCは承認済みです。スマートフォンのアプリから接続できます。");
                note.Text = "";
                break;
        }
        // A flow failure takes priority over the busy message, and otherwise the status is
        // cleared. This overwrites any text the makeCode handler set whenever Changed fires during
        // its request.
        status.Text = flow.Failure is { } failure
            ? L10n.Failure(failure)
            : state == LoginState.NotAdmitted && flow.Busy
            ? L10n.Text("QRコードを作っています。ブラウザに表示されたサインインの確認を完了してください。")
            : "";
        Relayout(Order.Where(shown.Contains));
    }

    private void ShowQr(string text)
    {
        // Encodes with error correction level M at 6 pixels per module and decodes the PNG. The
        // image is then copied into a new Bitmap because an image from Image.FromStream needs its
        // stream to stay open.
        using var data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var qr = new PngByteQRCode(data);
        using var stream = new MemoryStream(qr.GetGraphic(6));
        using var image = Image.FromStream(stream);
        var previous = picture.Image;
        picture.Image = new Bitmap(image);
        // The old image is disposed only after the replacement is assigned, so the PictureBox
        // never holds a disposed image.
        previous?.Dispose();
    }

    /// <summary>
    /// The subtitle is at least 52 pixels tall. The scroll position is reset first so the locations
    /// set below are measured from the top of the content.
    /// </summary>
    private void Relayout(IEnumerable<Control> visible)
    {
        subtitle.Height = Math.Max(52, subtitle.GetPreferredSize(new Size(subtitle.Width, 0)).Height);
        AutoScrollPosition = Point.Empty;
        var y = subtitle.Bottom + 20;
        foreach (var control in visible)
        {
            if (control is TextBox box)
                box.Height = (box.GetLineFromCharIndex(Math.Max(0, box.Text.Length - 1)) + 1) * box.Font.Height + 10;
            // An x of 96 centres the 288-pixel controls in the 480-pixel client width, because
            // (480 − 288) / 2 = 96.
            control.Location = new Point(96, y);
            y = control.Bottom + 14;
        }
        status.Height = Math.Max(28, status.GetPreferredSize(new Size(status.Width, 0)).Height);
        status.Location = new Point(32, y);
        y = status.Bottom + 8;
        note.Height = Math.Max(28, note.GetPreferredSize(new Size(note.Width, 0)).Height);
        note.Location = new Point(32, y);
        var content = note.Bottom + 24;
        // Chrome is the title bar and borders. The client height is capped at the working area
        // minus chrome, and AutoScrollMinSize lets the rest be scrolled: for example, content 900,
        // working area 800 and chrome 40 give a client height of 760.
        var chrome = Height - ClientSize.Height;
        AutoScrollMinSize = new Size(0, content);
        ClientSize = new Size(ClientSize.Width, Math.Min(content, Screen.FromControl(this).WorkingArea.Height - chrome));
    }
}
