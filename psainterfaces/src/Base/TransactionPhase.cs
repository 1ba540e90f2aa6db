namespace psainterfaces.Base
{
	/// <summary>
	/// The phases a transaction runs: OK then COMMIT, then NOT_OK when one of them failed or
	/// COMPLETED when both passed. Execute, Commit and Rollback are the same phases under the names
	/// some items use.
	/// </summary>
	public enum TransactionPhase
	{
		OK,
		COMMIT,
		NOT_OK,
		COMPLETED,
		Execute = OK,
		Commit = COMMIT,
		Rollback = NOT_OK,
	}
}
