using System.Linq;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// The multiplayer lobby of the MechWarrior 2 and Ghost Bears' Legacy shell, in the shell's grey
/// chrome: Host opens a lobby, Join joins the one at NetMatch.Address, both on the port the
/// Net.Port preference names; the lobby's slots are listed under the buttons. The host's Start
/// begins the match on the first map the archive offers for matches (NetMaps), and the lobby's
/// match loads the mission on every machine. Back leaves the lobby for the main menu. After the
/// match the results are shown and the lobby comes back.
/// </summary>
public sealed class NetLobbyScreen : IShellScreen
{
    public const int Left = 170, Top = 90, Width = 300, TitleHeight = 30, RowHeight = 24, Margin = 10, Rows = 4;
    const int DefaultPort = 28600;

    readonly ShellMain shell;
    ShellImage shown;
    readonly System.Collections.Generic.List<ShellImage> lines = new System.Collections.Generic.List<ShellImage>();
    string listed, status = "";
    bool closed;

    NetLobbyScreen(ShellMain shell) { this.shell = shell; }

    /// <summary>The view position of a button's middle: Host, Join, Start, Back.</summary>
    public static Vector2Int RowCentre(int row)
    {
        return new Vector2Int(Left + Width / 2, Top + TitleHeight + row * RowHeight + RowHeight / 2);
    }

    public static NetLobbyScreen Open(ShellMain shell)
    {
        var screen = new NetLobbyScreen(shell);
        int height = TitleHeight + Rows * RowHeight + 10 * RowHeight;
        var image = new VfxImage(Width, height, ShellChrome.Face);
        ShellChrome.Bevel(image, 0, 0, Width, height);
        var font = shell.BodyFont;
        if (font != null) ShellChrome.Label(image, font, "MULTIPLAYER", Margin, (TitleHeight - font.Height) / 2, ShellChrome.Text, true);
        string[] labels = { "HOST", "JOIN", "START", "BACK" };
        for (int row = 0; row < Rows; row++)
        {
            int y = TitleHeight + row * RowHeight;
            ShellChrome.Fill(image, Margin, y + 2, Width - Margin * 2, RowHeight - 4, ShellChrome.ButtonFace);
            ShellChrome.Bevel(image, Margin, y + 2, Width - Margin * 2, RowHeight - 4);
            if (font != null) ShellChrome.Label(image, font, labels[row], Margin + 8, y + (RowHeight - font.Height) / 2, ShellChrome.Text, true);
        }
        screen.shown = ShellImage.Add(shell.View.Overlay, image, Left, Top, "Lobby");
        screen.List();
        return screen;
    }

    /// <summary>The match is over: its results, then the lobby again.</summary>
    public static void AfterMatch(ShellMain shell)
    {
        var results = NetMatch.Results;
        NetMatch.Results = null;
        if (results != null) results.Show(() => shell.Register(Open(shell)));
        else shell.Register(Open(shell));
    }

    public void Frame(float deltaTime)
    {
        var lobby = NetLobby.Current;
        // The match has begun: the mission is loading.
        if (lobby != null && lobby.State == NetLobby.Phase.InMatch)
        {
            Close();
            return;
        }
        List();
        var mouse = shell.Mouse;
        if (!mouse.LeftPressed || mouse.X < Left + Margin || mouse.X >= Left + Width - Margin || mouse.Y < Top + TitleHeight) return;
        int row = (mouse.Y - Top - TitleHeight) / RowHeight;
        // The slot's chassis comes from the catalogue, which the shell opens on first use.
        _ = shell.Prj;
        var me = new NetLobby.MatchSlot { ChassisKey = StarState.ChassisOf(MechWarriorGames.Current).FirstOrDefault().Name };
        int port = PlayerPrefs.GetInt("Net.Port", DefaultPort);
        try
        {
            if (row == 0 && lobby == null) NetLobby.Host(me, port);
            else if (row == 1 && lobby == null) NetLobby.Join(me, port);
        }
        catch (SocketException e)
        {
            status = e.Message.ToUpperInvariant();
        }
        if (row == 2 && lobby != null && lobby.Hosting)
        {
            var map = NetMaps.Load(shell.Prj).FirstOrDefault();
            if (map == null) status = "NO MAP FOR A MATCH";
            else lobby.StartMatch(map.Code, false);
        }
        else if (row == 3)
        {
            lobby?.Leave();
            Close();
            shell.PostMessage(ShellMessage.MainMenu, ShellMessage.None);
        }
    }

    /// <summary>The lobby's slots, one a line, and what went wrong, redrawn when they change.</summary>
    void List()
    {
        var lobby = NetLobby.Current;
        string text = lobby == null ? "NOT CONNECTED" : lobby.State == NetLobby.Phase.Joining ? "JOINING " + NetMatch.Address
            : string.Join("\n", lobby.Slots.Select(slot => slot.Name));
        text += "\n" + status;
        if (text == listed) return;
        listed = text;
        foreach (var line in lines) Object.Destroy(line.gameObject);
        lines.Clear();
        string[] parts = text.Split('\n');
        for (int i = 0; i < parts.Length; i++)
            lines.Add(ShellText.AddOverlayText(shell.BodyFont, Left + Margin, Top + TitleHeight + (Rows + i) * RowHeight + 6, parts[i], ShellText.DefaultColors));
    }

    public void Interrupt(ShellMessage message) { Close(); }

    void Close()
    {
        if (closed) return;
        closed = true;
        if (shown != null) Object.Destroy(shown.gameObject);
        foreach (var line in lines) Object.Destroy(line.gameObject);
        shell.Unregister(this);
    }
}
