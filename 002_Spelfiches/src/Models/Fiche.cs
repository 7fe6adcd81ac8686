/*
 * A read-only game record: each property returns a stored value through the inherited GetProperty,
 * keyed by the C# property name, while NKFieldName pairs it with a lowercase stored field and
 * NKClassName names the collection.
 */
using System;
using Renlelix;

namespace Spelfiches.Models
{
	[NKClassName("spelfiches")]
	public class Fiche : NKObject
	{
		public Fiche()
		{
		}

		[NKFieldName("naam")]
		public string Naam
		{
			get { return GetProperty<string>("Naam"); }
		}

		[NKFieldName("uitleg")]
		public string Uitleg
		{
			get { return GetProperty<string>("Uitleg"); }
		}

		[NKFieldName("materiaal")]
		public string Materiaal
		{
			get { return GetProperty<string>("Materiaal"); }
		}

		/// <summary>
		/// Leeftijd and Terrein come back as string arrays, so one game can list several values.
		/// </summary>
		[NKFieldName("leeftijd")]
		public string[] Leeftijd
		{
			get { return GetProperty<string[]>("Leeftijd"); }
		}

		[NKFieldName("terrein")]
		public string[] Terrein
		{
			get { return GetProperty<string[]>("Terrein"); }
		}

		[NKFieldName("type")]
		public string Type
		{
			get { return GetProperty<string>("Type"); }
		}

		[NKFieldName("speelplaatsanimatie")]
		public bool SpeelplaatsAnimatie
		{
			get { return GetProperty<bool>("SpeelplaatsAnimatie"); }
		}

		[NKFieldName("likes")]
		public int Likes
		{
			get { return GetProperty<int>("Likes"); }
		}

		[NKFieldName("tekening")]
		public NKFile Tekening
		{
			get { return GetProperty<NKFile>("Tekening"); }
		}
	}
}
