namespace Prilarex.Data.Services;

/// <summary>The one statement of what a party's GST fields must be: a GSTIN of 15 characters with a valid check
/// character, a state that agrees with the GSTIN's first two digits, and a registration type that fits whether there
/// is a GSTIN. Throws a <see cref="PrilarexException"/> whose <c>Field</c> names the field the sentence is about.</summary>
public static class PartyGstRule
{
    public static (string Gstin, string StateCode, GstRegistration Registration) Check(string gstin, string stateCode, GstRegistration reg)
    {
        // The GSTIN is upper-cased before any check, so a lowercase entry is checked and returned
        // in capitals.
        gstin = gstin.Trim().ToUpperInvariant();
        var state = stateCode.Trim();
        if (gstin != "")
        {
            var digits = gstin.Length;
            // The length is checked first, because the slices [..14] and [..2] below need at least
            // 14 characters.
            if (digits != 15) throw new PrilarexException($"A GSTIN has 15 characters; this one has {digits}.", "Gstin");
            // If replacing only the last character makes the GSTIN valid, the error is a wrong
            // check character; otherwise the GSTIN is invalid as a whole.
            if (!Gst.Valid(gstin)) throw new PrilarexException(Gst.Valid(gstin[..14] + Gst.CheckChar(gstin[..14]))
                ? "This GSTIN's check character (its last character) does not fit the rest: a character is mistyped. Check it against the party's bill or GST certificate."
                : "This GSTIN is not valid. Check it against the party's bill or GST certificate, character by character.", "Gstin");
            var fromGstin = gstin[..2];
            if (state != "" && state != fromGstin) throw new PrilarexException($"The GSTIN is from {GstStates.Label(fromGstin)} but the state chosen is {GstStates.Label(state)}. The first two digits of a GSTIN are its state: choose {GstStates.Label(fromGstin)}, or check the GSTIN.", "StateCode");
            // The GSTIN's own state wins: an empty state is filled in from it, and a different one
            // was already refused above.
            state = fromGstin;
            if (reg is GstRegistration.Unregistered or GstRegistration.Consumer) throw new PrilarexException($"A{(reg == GstRegistration.Consumer ? " consumer" : "n unregistered party")} has no GSTIN. Clear the GSTIN, or choose Registered or Composition.", "RegType");
            // An unset registration that comes with a GSTIN is stored as Registered.
            if (reg == GstRegistration.Other) reg = GstRegistration.Registered;
        }
        else
        {
            if (reg is GstRegistration.Registered or GstRegistration.Composition) throw new PrilarexException($"Type the party's 15-character GSTIN for { (reg == GstRegistration.Registered ? "Registered" : "Composition") } GST registration, or choose Unregistered.", "Gstin");
            // Without a GSTIN, the state is checked against the list only here; an empty state is
            // allowed.
            if (state != "" && !GstStates.Valid(state)) throw new PrilarexException($"{state} is not a GST state code. Type the 2-digit code (Maharashtra 27, Karnataka 29), or leave it empty.", "StateCode");
        }
        return (gstin, state, reg);
    }
}
