/*
 * Picks a sponsor at random by weight and stores it in the static currentSponsor for other code to
 * read. The static constructor builds and normalizes one weight table per Context, then makes a
 * first Default pick.
 */
using System.Collections.Generic;
using System;

public class SponsorSelector 
{
	public enum Context
	{
		Default,
		Billboards
	}
	
	private class SponsorWeights
	{
		public Dictionary<Sponsor,float> weights;
		
		public SponsorWeights()
		{
			weights = new Dictionary<Sponsor,float>();
		}

		public SponsorWeights(SponsorWeights other)
		{
			weights = new Dictionary<Sponsor,float>(other.weights);
		}
		
		public void Normalize()
		{
			float sum = 0.0f;
			
			Array keys = Enum.GetValues(typeof(Sponsor));			
			foreach (int key in keys)
			{
				if (weights.ContainsKey((Sponsor)key))
					sum += weights[(Sponsor)key];
			}
			
			// Default weights sum to 100, so dividing by the total turns Gartavik's 15 into 0.15.
			foreach (int key in keys)
			{
				if (weights.ContainsKey((Sponsor)key))
					weights[(Sponsor)key] /= sum;
			}
		}
	}	
		
	public static Sponsor currentSponsor;
		
	private static Dictionary<Context,SponsorWeights> sponsorContexts;
	
	static SponsorSelector()
	{
		sponsorContexts = new Dictionary<Context,SponsorWeights>();
				
		SponsorWeights def = new SponsorWeights();
		def.weights[Sponsor.Gartavik] = 15f;
		def.weights[Sponsor.LorleVan] = 15f;
		def.weights[Sponsor.Selriro] = 15f;
		def.weights[Sponsor.DalriVik] = 10.5f;
		def.weights[Sponsor.BrireRo] = 15f;
		def.weights[Sponsor.JalteTor] = 15f;
		def.weights[Sponsor.Drasania] = 12.5f;
		def.weights[Sponsor.DalraVan] = 2f;
		
		SponsorWeights billboards = new SponsorWeights(def);
		// The copy drops BrireRo before normalizing, so the remaining weights scale up: Gartavik
		// becomes 15/85, about 0.176.
		billboards.weights.Remove(Sponsor.BrireRo);
	
		def.Normalize();
		billboards.Normalize();
		
		sponsorContexts[Context.Default] = def;
		sponsorContexts[Context.Billboards] = billboards;
		
		SelectSponsor(Context.Default);
	}
	
	public static void SelectSponsor(Context context)
	{
		if (DebugSettings.instance.recordMovie || DebugSettings.instance.screenshotMode)
		{
			currentSponsor = Sponsor.None;
			return;
		}
			
		
		var weights = sponsorContexts[context].weights;
		
		float rand = UnityEngine.Random.Range(0.0f, 1.0f);
		float sum = 0.0f;

		foreach(Sponsor key in weights.Keys)
		{
			sum += weights[key];
			// Cumulative walk in dictionary order: with rand 0.2 and the first two entries at 0.15
			// each, the second key wins. If rounding leaves the final sum below rand, the result
			// is None.
			if (rand <= sum)
			{
				currentSponsor = key;
				return;
			}				
		}
		
		currentSponsor = Sponsor.None;
	}
}
