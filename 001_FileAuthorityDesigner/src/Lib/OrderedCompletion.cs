/*
 * Lets work finish on any thread while publishing results strictly in Begin order. Begin appends a
 * ticket, and Complete stores the write and marks it done; the first caller that finds no drain
 * running becomes the drainer. Drain takes done tickets only from the head and runs each write
 * outside the lock, optionally through m_invoke. Tickets begun on the writing thread during a
 * write become children, placed at the head afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// スレッドプールの任意の完了順を Begin の呼出順に戻して書き込みを公開する。各仕事は
	/// Begin で確保し、書き込み本体だけを Complete で渡す。書き込みは一本ずつ実行される。
	/// m_lock は短く保つ: 書き込みは m_lock を解放した後に実行する。書き込み中に同じスレッドで
	/// 作られた Begin は子になり、親の書き込みが終わった後・兄弟の手前に子順で置かれる。
	/// </summary>
	internal sealed class OrderedCompletion
	{
		public sealed class Ticket
		{
			internal bool IsDone;
			internal Action Write;
		}

		private readonly object            m_lock = new object();
		private readonly LinkedList<Ticket> m_queue = new LinkedList<Ticket>();
		private readonly Action<Action>    m_invoke;      // 書き込みを実行する先への配送(null 可)
		private readonly Action<Exception> m_onError;     // 書き込み例外の通知(null 可)
		/// <summary>
		/// True while some thread runs Drain. Later Complete calls only record their write and
		/// leave publishing to that thread.
		/// </summary>
		private bool                       m_IsDraining;
		private int                        m_nWriterThread = -1; // 書き込み中のみ現スレッドを指す
		private List<Ticket>               m_children;           // 書き込み中の Begin の一時置場

		public OrderedCompletion(Action<Action> invoke, Action<Exception> onError)
		{
			m_invoke  = invoke;
			m_onError = onError;
		}

		/// <summary>書く順に確保する。</summary>
		public Ticket Begin()
		{
			var ticket = new Ticket();
			lock (m_lock)
			{
				// 書き込み中の Begin は、親の書き込み完了後・次の書く順の手前に置く(子順)
				if (m_children != null && m_nWriterThread == Thread.CurrentThread.ManagedThreadId)
					m_children.Add(ticket);
				else
					m_queue.AddLast(ticket);
			}
			return ticket;
		}

		/// <summary>書き込み本体を届ける。先行が揃って公開する。</summary>
		public void Complete(Ticket ticket, Action write)
		{
			lock (m_lock)
			{
				ticket.Write  = write;
				ticket.IsDone = true;
				if (m_IsDraining) return;
				m_IsDraining = true;
			}
			Drain();
		}

		private void Drain()
		{
			while (true)
			{
				Ticket ticket;
				lock (m_lock)
				{
					// Drain stops at the first unfinished ticket. With A, B and C queued and C
					// done first, nothing is written until A completes; then A is written and the
					// loop stops again at B.
					if (m_queue.Count == 0 || !m_queue.First.Value.IsDone)
					{
						m_IsDraining = false;
						return;
					}
					ticket = m_queue.First.Value;
					m_queue.RemoveFirst();
					m_children = new List<Ticket>();
				}
				try
				{
					if (ticket.Write != null)
					{
						var write = ticket.Write;
						Action body = () =>
						{
							lock (m_lock) { m_nWriterThread = Thread.CurrentThread.ManagedThreadId; }
							try { write(); }
							finally { lock (m_lock) { m_nWriterThread = -1; } }
						};
						if (m_invoke != null) m_invoke(body);
						else body();
					}
				}
				catch (Exception ex)
				{
					// 異常で後続が止まらないよう、原因を通知して続ける
					if (m_onError != null)
					{
						try { m_onError(ex); } catch { }
					}
				}
				finally
				{
					// Adding the children last-to-first at the head keeps their Begin order. For
					// example, children a1 and a2 of A ahead of B and C give a1, a2, B, C. This
					// runs even if the write threw.
					lock (m_lock)
					{
						// 子を親の直後・兄弟の手前に戻す(書く順は親→子→…→兄弟)
						for (int i = m_children.Count - 1; i >= 0; i--)
							m_queue.AddFirst(m_children[i]);
						m_children = null;
					}
				}
			}
		}
	}
}
