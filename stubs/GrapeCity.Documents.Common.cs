// Stand-in for the outside library GrapeCity.Documents.Common, which cannot be had here.
// Written from the callers in src/ (XLPrintSettings.GetPaperSize): the paper sizes with the Windows DMPAPER_* codes.
namespace GrapeCity.Documents.Common
{
	/// <summary>Paper sizes; the values are the Windows DMPAPER_* codes.</summary>
	public enum PaperKind
	{
		/// <summary>A custom size.</summary>
		Custom = 0,
		/// <summary>Letter.</summary>
		Letter = 1,
		/// <summary>LetterSmall.</summary>
		LetterSmall = 2,
		/// <summary>Tabloid.</summary>
		Tabloid = 3,
		/// <summary>Ledger.</summary>
		Ledger = 4,
		/// <summary>Legal.</summary>
		Legal = 5,
		/// <summary>Statement.</summary>
		Statement = 6,
		/// <summary>Executive.</summary>
		Executive = 7,
		/// <summary>A3.</summary>
		A3 = 8,
		/// <summary>A4.</summary>
		A4 = 9,
		/// <summary>A4Small.</summary>
		A4Small = 10,
		/// <summary>A5.</summary>
		A5 = 11,
		/// <summary>B4.</summary>
		B4 = 12,
		/// <summary>B5.</summary>
		B5 = 13,
		/// <summary>Folio.</summary>
		Folio = 14,
		/// <summary>Quarto.</summary>
		Quarto = 15,
		/// <summary>Standard10x14.</summary>
		Standard10x14 = 16,
		/// <summary>Standard11x17.</summary>
		Standard11x17 = 17,
		/// <summary>Note.</summary>
		Note = 18,
		/// <summary>Number9Envelope.</summary>
		Number9Envelope = 19,
		/// <summary>Number10Envelope.</summary>
		Number10Envelope = 20,
		/// <summary>Number11Envelope.</summary>
		Number11Envelope = 21,
		/// <summary>Number12Envelope.</summary>
		Number12Envelope = 22,
		/// <summary>Number14Envelope.</summary>
		Number14Envelope = 23,
		/// <summary>CSheet.</summary>
		CSheet = 24,
		/// <summary>DSheet.</summary>
		DSheet = 25,
		/// <summary>ESheet.</summary>
		ESheet = 26,
		/// <summary>DLEnvelope.</summary>
		DLEnvelope = 27,
		/// <summary>C5Envelope.</summary>
		C5Envelope = 28,
		/// <summary>C3Envelope.</summary>
		C3Envelope = 29,
		/// <summary>C4Envelope.</summary>
		C4Envelope = 30,
		/// <summary>C6Envelope.</summary>
		C6Envelope = 31,
		/// <summary>C65Envelope.</summary>
		C65Envelope = 32,
		/// <summary>B4Envelope.</summary>
		B4Envelope = 33,
		/// <summary>B5Envelope.</summary>
		B5Envelope = 34,
		/// <summary>B6Envelope.</summary>
		B6Envelope = 35,
		/// <summary>ItalyEnvelope.</summary>
		ItalyEnvelope = 36,
		/// <summary>MonarchEnvelope.</summary>
		MonarchEnvelope = 37,
		/// <summary>PersonalEnvelope.</summary>
		PersonalEnvelope = 38,
		/// <summary>USStandardFanfold.</summary>
		USStandardFanfold = 39,
		/// <summary>GermanStandardFanfold.</summary>
		GermanStandardFanfold = 40,
		/// <summary>GermanLegalFanfold.</summary>
		GermanLegalFanfold = 41,
		/// <summary>IsoB4.</summary>
		IsoB4 = 42,
		/// <summary>JapanesePostcard.</summary>
		JapanesePostcard = 43,
		/// <summary>Standard9x11.</summary>
		Standard9x11 = 44,
		/// <summary>Standard10x11.</summary>
		Standard10x11 = 45,
		/// <summary>Standard15x11.</summary>
		Standard15x11 = 46,
		/// <summary>InviteEnvelope.</summary>
		InviteEnvelope = 47,
		/// <summary>LetterExtra.</summary>
		LetterExtra = 50,
		/// <summary>LegalExtra.</summary>
		LegalExtra = 51,
		/// <summary>TabloidExtra.</summary>
		TabloidExtra = 52,
		/// <summary>A4Extra.</summary>
		A4Extra = 53,
		/// <summary>LetterTransverse.</summary>
		LetterTransverse = 54,
		/// <summary>A4Transverse.</summary>
		A4Transverse = 55,
		/// <summary>LetterExtraTransverse.</summary>
		LetterExtraTransverse = 56,
		/// <summary>APlus.</summary>
		APlus = 57,
		/// <summary>BPlus.</summary>
		BPlus = 58,
		/// <summary>LetterPlus.</summary>
		LetterPlus = 59,
		/// <summary>A4Plus.</summary>
		A4Plus = 60,
		/// <summary>A5Transverse.</summary>
		A5Transverse = 61,
		/// <summary>B5Transverse.</summary>
		B5Transverse = 62,
		/// <summary>A3Extra.</summary>
		A3Extra = 63,
		/// <summary>A5Extra.</summary>
		A5Extra = 64,
		/// <summary>B5Extra.</summary>
		B5Extra = 65,
		/// <summary>A2.</summary>
		A2 = 66,
		/// <summary>A3Transverse.</summary>
		A3Transverse = 67,
		/// <summary>A3ExtraTransverse.</summary>
		A3ExtraTransverse = 68,
		/// <summary>JapaneseDoublePostcard.</summary>
		JapaneseDoublePostcard = 69,
		/// <summary>A6.</summary>
		A6 = 70,
		/// <summary>LetterRotated.</summary>
		LetterRotated = 75,
		/// <summary>A3Rotated.</summary>
		A3Rotated = 76,
		/// <summary>A4Rotated.</summary>
		A4Rotated = 77,
		/// <summary>A5Rotated.</summary>
		A5Rotated = 78,
		/// <summary>B4JisRotated.</summary>
		B4JisRotated = 79,
		/// <summary>B5JisRotated.</summary>
		B5JisRotated = 80,
		/// <summary>JapanesePostcardRotated.</summary>
		JapanesePostcardRotated = 81,
		/// <summary>JapaneseDoublePostcardRotated.</summary>
		JapaneseDoublePostcardRotated = 82,
		/// <summary>A6Rotated.</summary>
		A6Rotated = 83,
		/// <summary>B6Jis.</summary>
		B6Jis = 88,
		/// <summary>B6JisRotated.</summary>
		B6JisRotated = 89,
		/// <summary>Standard12x11.</summary>
		Standard12x11 = 90,
		/// <summary>Prc16K.</summary>
		Prc16K = 93,
		/// <summary>Prc32K.</summary>
		Prc32K = 94,
		/// <summary>Prc32KBig.</summary>
		Prc32KBig = 95,
		/// <summary>PrcEnvelopeNumber1.</summary>
		PrcEnvelopeNumber1 = 96,
		/// <summary>PrcEnvelopeNumber2.</summary>
		PrcEnvelopeNumber2 = 97,
		/// <summary>PrcEnvelopeNumber3.</summary>
		PrcEnvelopeNumber3 = 98,
		/// <summary>PrcEnvelopeNumber4.</summary>
		PrcEnvelopeNumber4 = 99,
		/// <summary>PrcEnvelopeNumber5.</summary>
		PrcEnvelopeNumber5 = 100,
		/// <summary>PrcEnvelopeNumber6.</summary>
		PrcEnvelopeNumber6 = 101,
		/// <summary>PrcEnvelopeNumber7.</summary>
		PrcEnvelopeNumber7 = 102,
		/// <summary>PrcEnvelopeNumber8.</summary>
		PrcEnvelopeNumber8 = 103,
		/// <summary>PrcEnvelopeNumber9.</summary>
		PrcEnvelopeNumber9 = 104,
		/// <summary>PrcEnvelopeNumber10.</summary>
		PrcEnvelopeNumber10 = 105,
		/// <summary>Prc16KRotated.</summary>
		Prc16KRotated = 106,
		/// <summary>Prc32KRotated.</summary>
		Prc32KRotated = 107,
		/// <summary>Prc32KBigRotated.</summary>
		Prc32KBigRotated = 108,
		/// <summary>PrcEnvelopeNumber1Rotated.</summary>
		PrcEnvelopeNumber1Rotated = 109,
		/// <summary>PrcEnvelopeNumber2Rotated.</summary>
		PrcEnvelopeNumber2Rotated = 110,
		/// <summary>PrcEnvelopeNumber3Rotated.</summary>
		PrcEnvelopeNumber3Rotated = 111,
		/// <summary>PrcEnvelopeNumber4Rotated.</summary>
		PrcEnvelopeNumber4Rotated = 112,
		/// <summary>PrcEnvelopeNumber5Rotated.</summary>
		PrcEnvelopeNumber5Rotated = 113,
		/// <summary>PrcEnvelopeNumber6Rotated.</summary>
		PrcEnvelopeNumber6Rotated = 114,
		/// <summary>PrcEnvelopeNumber7Rotated.</summary>
		PrcEnvelopeNumber7Rotated = 115,
		/// <summary>PrcEnvelopeNumber8Rotated.</summary>
		PrcEnvelopeNumber8Rotated = 116,
		/// <summary>PrcEnvelopeNumber9Rotated.</summary>
		PrcEnvelopeNumber9Rotated = 117,
		/// <summary>PrcEnvelopeNumber10Rotated.</summary>
		PrcEnvelopeNumber10Rotated = 118,
	}
}
