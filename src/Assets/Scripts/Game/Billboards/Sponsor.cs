// The sponsor whose billboards and banners a race shows.
public enum Sponsor
{
	None,
	Gartavik,
	LorleVan,
	Selriro,
	DalriVik,
	BrireRo,
	JalteTor,
	Drasania,
	DalraVan,
	FlyRacing,
	Suzuki,
	GoPro,
	RacerX,
	Motosport,
}
