/*
 * One recorded offence: time, character, kind, text and who recorded it.
 */
using System;

namespace Bellero.Watch;

public class Offence
{
    public DateTime When;
    public string Character;
    public string Kind;
    public string Text;
    public string By;
}
