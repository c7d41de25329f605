CREATE TABLE area_population (
	fips_stco int,
	sex_cat tinyint,
	age_cat tinyint,
	race_cat tinyint,
	pop_1995 int,
	pop_1996 int,
	pop_1997 int,
	pop_1998 int,
	pop_1999 int,
	pop_2000 int,
	pop_2001 int,
	pop_2002 int,
	pop_2003 int,
	pop_2004 int,
	pop_2005 int,
	pop_2006 int
)
