namespace FileAuthorityDesigner;

/// <summary>
/// ThreadPool へ enqueued した、共通に使われるパラメータを保持する class.
/// 
/// 停止フラグとカウンターを用意し、各タスクが完了時に Counter をデクリメントする。
/// 本クラスは、ThreadPool に enqueued されている個々のタスクから参照される。
/// </summary>
public class ThreadPoolParam
{
    /// <summary>
    /// Every read and write of the counter and the cancel flag goes through this lock, so pool
    /// threads see current values.
    /// </summary>
    private readonly object m_sync = new object();

    private int m_nCounter = 0;
    private bool m_IsCancel = false;

    // Cancel request 
    public bool GetIsCancel()
    {
        lock (m_sync)
        {
            return m_IsCancel;
        }
    }

    /// <summary>
    /// Cancellation is one-way. Nothing here clears the flag.
    /// </summary>
    public void SetIsCancel()
    {
        lock (m_sync)
        {
            m_IsCancel = true;
        }
    }

    #region Confirm the completion of the task

    // get current counter
    public int GetCounter()
    {
        lock (m_sync)
        {
            return m_nCounter;
        }
    }
    // Add Counter
    public void AddCounter()
    {
        // Each AddCounter is paired with one SubtractCounter as a task completes, so zero means
        // all counted tasks have finished.
        lock (m_sync)
        {
            m_nCounter += 1;
        }
    }

    // Subract counter
    public void SubtractCounter()
    {
        lock (m_sync)
        {
            m_nCounter -= 1;
        }
    }
    #endregion
}
