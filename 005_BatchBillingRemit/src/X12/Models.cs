namespace BatchBilling.Remit.X12;

/// <summary>A person's or an organization's name and identifier, decomposed for rendering. Components
/// that do not apply are empty.</summary>
/// <param name="Last">The last name, or the organization's name.</param>
/// <param name="First">The first name.</param>
/// <param name="Middle">The middle name.</param>
/// <param name="Suffix">The name suffix.</param>
/// <param name="IdQualifier">The identification code qualifier.</param>
/// <param name="Id">The identification code.</param>
/// <param name="Full">The full name as a single string.</param>
public sealed record PersonName(string Last, string First, string Middle, string Suffix, string IdQualifier, string Id, string Full)
{
    /// <summary>
    /// Shared instance with every component empty, used where no name applies.
    /// </summary>
    public static readonly PersonName Empty = new PersonName("", "", "", "", "", "", "");
}

/// <summary>Validates the <c>ISA ... IEA</c> / <c>GS ... GE</c> / <c>ST ... SE</c> nesting of an X12
/// document from the whole segment stream, the counts and control numbers the trailers declare, and
/// that each transaction set is an 835.</summary>
public static class EnvelopeValidator
{
    /// <summary>Checks the nesting of, and the control numbers and counts the segments declare on,
    /// every envelope in the stream.</summary>
    /// <param name="segments">Every segment of the X12, in document order.</param>
    /// <param name="source">The source recorded on the findings.</param>
    /// <param name="findings">The findings the checks append to.</param>
    public static void Validate(IReadOnlyList<Segment> segments, string source, Findings.FindingList findings)
    {
        Segment? isa = null;       // the ISA envelope currently open, if any.
        Segment? gs = null;        // the functional group currently open, if any.
        Segment? st = null;        // the transaction set currently open, if any.
        // Needed because SE01 counts from ST, not from the start of the file.
        int stPosition = 0;        // where that transaction set's ST was, to count it from.
        int groupCount = 0;        // functional groups counted inside the open ISA/IEA pair (IEA01).
        int setCount = 0;          // transaction sets counted inside the open GS/GE pair (GE01).

        foreach (Segment segment in segments)
        {
            string tag = segment.Tag;
            string location = segment.Location;

            switch (tag)
            {
                case "ISA":
                    // A second ISA is reported but still replaces the open one, and its group
                    // count restarts at zero. Any GS or ST left open stays open across it.
                    if (isa is not null)
                    {
                        findings.Error("X12_ENVELOPE", "ISA opened before the previous IEA", source, "", location, tag);
                    }

                    isa = segment;
                    groupCount = 0;
                    break;

                case "GS":
                    if (isa is null)
                    {
                        findings.Error("X12_ENVELOPE", "GS found outside an ISA envelope", source, "", location, tag);
                    }

                    if (gs is not null)
                    {
                        findings.Error("X12_ENVELOPE", "GS opened before the previous GE", source, "", location, tag);
                    }

                    gs = segment;
                    setCount = 0;
                    // The group is counted at its GS, even when that GS sits outside an ISA, so
                    // IEA01 is compared against every GS seen since the last ISA.
                    groupCount++;
                    break;

                case "ST":
                {
                    if (gs is null)
                    {
                        findings.Error("X12_ENVELOPE", "ST found outside a GS functional group", source, "", location, tag);
                    }

                    if (st is not null)
                    {
                        // The finding carries the unclosed set's ST02, not the new one's.
                        findings.Error("X12_ENVELOPE", "ST opened before the previous SE", source, st.Element(2), location, tag);
                    }

                    st = segment;
                    stPosition = segment.Position;
                    // Every ST counts toward GE01, whatever its set type, so a non-835 set still
                    // has to be declared in the group's count.
                    setCount++;
                    if (segment.Element(1) != "835")
                    {
                        string set = segment.Element(1);
                        findings.Error("X12_NOT_835", "transaction set type '" + (set.Length == 0 ? "(blank)" : set) + "' is not 835; skipped", source, segment.Element(2), location, tag);
                    }

                    break;
                }

                case "SE":
                {
                    if (st is null)
                    {
                        findings.Error("X12_ENVELOPE", "SE without a preceding ST", source, "", location, tag);
                        // The count and control checks need an open ST, so they are skipped and
                        // nothing is reset.
                        break;
                    }

                    // The count includes both ST and SE. For example, an ST at position 10 and an
                    // SE at position 24 give 24 - 10 + 1 = 15 segments. This depends on
                    // Segment.Position rising by one per segment.
                    int inclusive = segment.Position - stPosition + 1;
                    string declared = segment.Element(1).Trim();
                    // IsDigits runs first so that a sign or inner spaces, such as "+15", fail the
                    // check even though long.TryParse would accept them. A value too long for a
                    // long also fails and is reported.
                    if (!IsDigits(declared) || !long.TryParse(declared, out long declaredValue) || declaredValue != inclusive)
                    {
                        findings.Error("X12_SE_COUNT", $"SE01 declares {(declared.Length == 0 ? "(blank)" : declared)} segments " +
                            $"but {inclusive} were counted from ST through SE", source, st.Element(2), location, tag);
                    }

                    if (!SameControl(segment.Element(2), st.Element(2)))
                    {
                        findings.Error("X12_ST_SE_CONTROL", "SE02 control number does not match ST02", source, st.Element(2), location, tag);
                    }

                    // Closing the set here is what keeps the next ST from being reported as opened
                    // before the previous SE.
                    st = null;
                    break;
                }

                case "GE":
                {
                    if (gs is null)
                    {
                        findings.Error("X12_ENVELOPE", "GE without a preceding GS", source, "", location, tag);
                        break;
                    }

                    // The counted total goes through SameControl as a string, so a zero-padded
                    // GE01 such as "0003" matches 3.
                    if (!SameControl(segment.Element(1), setCount.ToString()))
                    {
                        string declared = segment.Element(1);
                        findings.Error("X12_GE_COUNT", $"GE01 declares {(declared.Length == 0 ? "(blank)" : declared)} transaction sets " +
                            $"but {setCount} were counted", source, "", location, tag);
                    }

                    if (!SameControl(segment.Element(2), gs.Element(6)))
                    {
                        findings.Error("X12_GS_GE_CONTROL", "GE02 control number does not match GS06", source, "", location, tag);
                    }

                    // GS is cleared but setCount is not. It restarts only at the next GS, which is
                    // the only place it is read again.
                    gs = null;
                    break;
                }

                case "IEA":
                {
                    if (isa is null)
                    {
                        findings.Error("X12_ENVELOPE", "IEA without a preceding ISA", source, "", location, tag);
                        break;
                    }

                    if (!SameControl(segment.Element(1), groupCount.ToString()))
                    {
                        string declared = segment.Element(1);
                        findings.Error("X12_IEA_COUNT", $"IEA01 declares {(declared.Length == 0 ? "(blank)" : declared)} functional groups " +
                            $"but {groupCount} were counted", source, "", location, tag);
                    }

                    if (!SameControl(segment.Element(2), isa.Element(13)))
                    {
                        findings.Error("X12_ISA_IEA_CONTROL", "IEA02 control number does not match ISA13", source, "", location, tag);
                    }

                    // groupCount is not reset here. The next ISA resets it.
                    isa = null;
                    break;
                }

                default:
                    // Segments outside an envelope or a transaction only raise warnings. They
                    // never change the open state.
                    if (isa is null)
                    {
                        findings.Warning("X12_SEGMENT_OUTSIDE_ENVELOPE", tag + " segment found outside any ISA/IEA envelope; ignored", source, "", location, tag);
                    }
                    else if (st is null)
                    {
                        findings.Warning("X12_SEGMENT_OUTSIDE_TRANSACTION", tag + " segment found outside any ST/SE transaction; ignored", source, "", location, tag);
                    }

                    break;
            }
        }

        // Unclosed envelopes are reported innermost first. The location is blank because no
        // closing segment exists to point at.
        if (st is not null)
        {
            findings.Error("X12_ENVELOPE", "ST transaction not closed by SE before end of file", source, st.Element(2), "", "ST");
        }

        if (gs is not null)
        {
            findings.Error("X12_ENVELOPE", "GS group not closed by GE before end of file", source, "", "", "GS");
        }

        if (isa is not null)
        {
            findings.Error("X12_ENVELOPE", "ISA envelope not closed by IEA before end of file", source, "", "", "ISA");
        }
    }

    /// <summary>Control numbers on paired envelope segments compare by value when both are all digits,
    /// so "9" and "000000009" match.</summary>
    private static bool SameControl(string a, string b)
    {
        a = a.Trim();
        b = b.Trim();
        if (a == b)
        {
            return true;
        }

        // Two strings that are equal after trimming always match. Otherwise both must be all
        // digits and fit in a long, so "007" matches "7". Digit strings too long for a long match
        // only when the text is identical.
        return IsDigits(a) && IsDigits(b) && long.TryParse(a, out long x) && long.TryParse(b, out long y) && x == y;
    }

    private static bool IsDigits(string value)
    {
        // An empty value never counts as digits, so a blank control number matches only another
        // blank one.
        return value.Length > 0 && value.All(char.IsDigit);
    }
}
