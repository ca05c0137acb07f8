/*
 * Gives the state of each likeness's voice part by id; the default Changed event keeps no
 * handlers, so nothing subscribed through it is ever called.
 */
using System;

namespace DradeDor.Likeness;

/// <summary>Where each likeness's voice part has got to.</summary>
public interface ILikenessVoiceStates
{
    /// <summary>The state of the voice part of the likeness of this id.</summary>
    LikenessPartState StateOf(string likenessId);

    /// <summary>Raised when a voice state changes.</summary>
    public event EventHandler? Changed
    {
        add { }
        remove { }
    }
}
