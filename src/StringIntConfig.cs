/*
 * Serializable pairing of a string id with an integer num.
 */
using System;

[Serializable]
public class StringIntConfig
{
    public string id;

    public int num;
}
