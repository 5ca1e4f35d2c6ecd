/*
 * Callback type that passes one line of text to a receiver.
 */
using System;

public delegate void DWriteLineHandler( String str );
