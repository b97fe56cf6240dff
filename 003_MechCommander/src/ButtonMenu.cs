/*
 * Keeps a list of rectangular menu buttons and reports which one the mouse is over, creating and
 * removing text overlays to match. Labels that start with '<' get a permanent overlay when added;
 * other labels are drawn only while hovered. HitTest runs across every entry on each call, so
 * hover overlays appear and vanish as a side effect of polling. Enable, disable and remove calls
 * act on entries by id, and Dispose destroys every overlay the menu created.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>One menu button: its hit box, the position of its label and the label text.</summary>
public readonly struct MenuButton
{
    public readonly int Left;
    public readonly int Top;
    public readonly int Right;
    public readonly int Bottom;
    public readonly int TextX;
    public readonly int TextY;
    public readonly string Text;
    public MenuButton( int left, int top, int right, int bottom, int textX, int textY, string text = "" )
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
        TextX = textX;
        TextY = textY;
        Text = text;
    }
}
/// <summary>
/// Menu action buttons. A label starting with '&lt;' is drawn all the time; a hovered button
/// with a text gets an overlay of its text on top.
/// </summary>
public sealed class ButtonMenu : System.IDisposable
{
    private readonly VfxFont font;
    private readonly byte[] colors;
    private readonly List<Entry> items = new List<Entry>();

    public ButtonMenu( VfxFont font, MenuButton[] buttons, int count )
    {
        // When a ShellMain instance exists its button font wins over the font passed in; the
        // second constructor does the reverse.
        this.font = ShellMain.Instance != null ? ShellMain.Instance.ButtonFont : font;
        for ( var index = 0 ; index < count ; index++ )
        {
            AddButton( buttons[index], index );
        }
    }

    /// <summary>Same buttons rendered with a given colour table.</summary>
    public ButtonMenu( VfxFont font, MenuButton[] buttons, int count, byte[] colors )
    {
        this.font = font ?? ( ShellMain.Instance != null ? ShellMain.Instance.ButtonFont : null );
        this.colors = colors;
        for ( var index = 0 ; index < count ; index++ )
        {
            AddButton( buttons[index], index );
        }
    }

    public void AddButton( MenuButton button, int id )
    {
        var label = button.Text;
        ShellImage overlayLabel = null;
        // The leading '<' is stripped before drawing, so "<~LAUNCH" is stored and shown as
        // "~LAUNCH".
        if ( label != null && label.Length > 0 && label[0] == '<' )
        {
            label = label.Substring( 1 );
            overlayLabel = ShellText.AddOverlayText( font, button.TextX, button.TextY, label, colors ?? LabelColors );
        }
        items.Add( new Entry { button = button, text = label, id = id, label = overlayLabel } );
    }

    /// <summary>The hovered button's id, or -1. Any hovered button with a text shows its hover overlay.</summary>
    public int HitTest( int x, int y )
    {
        // Every entry is tested, not just the first hit, so stale hover overlays on the others are
        // removed; when boxes overlap the last enabled match wins.
        var hit = -1;
        foreach ( var item in items )
        {
            if ( HitTest( item, x, y ) && item.enabled )
            {
                hit = item.id;
            }
        }
        return hit;
    }

    private bool HitTest( Entry item, int x, int y )
    {
        // A disabled button is inert: no hover overlay and never a selection.
        if ( item.enabled && item.Contains( x, y ) )
        {
            // The hover overlay is created lazily on the first hovered call and reused while the
            // pointer stays inside.
            if ( item.hover == null && !string.IsNullOrEmpty( item.text ) )
            {
                item.hover = ShellText.AddOverlayText( font, item.button.TextX, item.button.TextY, item.text, colors );
            }

            return true;
        }

        // Leaving the box, or being disabled, destroys the hover overlay.
        Destroy( ref item.hover );
        return false;
    }
    
    public void EnableButton( int id )
    {
        foreach ( var item in items )
        {
            if ( item.id == id && !item.enabled )
            {
                item.enabled = true;
                if ( item.label != null )
                {
                    item.label.gameObject.SetActive( true );
                }
            }
        }
    }

    public void DisableButton( int id )
    {
        foreach ( var item in items )
        {
            if ( item.id == id && item.enabled )
            {
                item.enabled = false;
                Destroy( ref item.hover );
                if ( item.label != null )
                {
                    item.label.gameObject.SetActive( false );
                }
            }
        }
    }

    public void RemoveButton( int id )
    {
        // Iterates backwards so RemoveAt does not skip the entry after a removed one; every entry
        // with a matching id is removed.
        for ( var index = items.Count - 1 ; index >= 0 ; index-- )
        {
            if ( items[index].id == id )
            {
                Destroy( ref items[index].hover );
                Destroy( ref items[index].label );
                items.RemoveAt( index );
            }
        }
    }

    public void RemoveButtonsFrom( int id )
    {
        for ( var index = items.Count - 1 ; index >= 0 ; index-- )
        {
            if ( items[index].id >= id )
            {
                Destroy( ref items[index].hover );
                Destroy( ref items[index].label );
                items.RemoveAt( index );
            }
        }
    }

    public void Dispose()
    {
        foreach ( var item in items )
        {
            Destroy( ref item.hover );
            Destroy( ref item.label );
        }

        items.Clear();
    }

    /// <summary>
    /// Nulls the field through the ref so a later call finds nothing left to destroy.
    /// </summary>
    private static void Destroy( ref ShellImage image )
    {
        if ( image != null )
        {
            Object.Destroy( image.gameObject );
        }

        image = null;
    }

    /// <summary>
    /// Built once from an identity map with one entry changed; used for permanent labels when no
    /// colour table was given.
    /// </summary>
    private static readonly byte[] LabelColors = LabelMap();

	private static byte[] LabelMap()
	{
		var map = ShellText.IdentityExcept( 0, 255 );
		map[1] = 6;
		return map;
	}

    private sealed class Entry
    {
        public MenuButton button;
        public string text;
        public int id;
        public ShellImage hover;
        public ShellImage label;
        public bool enabled = true;

        public bool Contains( int x, int y )
        {
            // All four edges are inclusive: the EXIT box 0,440,639,479 contains the point (639,
            // 479).
            return button.Bottom >= y && button.Top <= y && button.Right >= x && !( button.Left > x );
        }
    }
}
