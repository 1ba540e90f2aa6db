namespace psaobsolete
{
	/// <summary>
	/// Major versions of MS SQL Server.
	/// </summary>
	public enum SQLVersion
	{
		SQL2000 = 8
	}
}
