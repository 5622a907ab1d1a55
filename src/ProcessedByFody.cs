/*
 * Declares two internal version-string constants, labelled Fody and Costura.
 */
using System;

internal class ProcessedByFody
{
	internal const String FodyVersion = "2.2.0";
	internal const String Costura = "1.6.2.0";
}
