using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace GALLANIX.RALDEZO.Common.DataFlow
{
	// mesh is a directed acyclic graph of blocks
	//		HeadBlock is the input, anything posted to HeadBlock traverses the graph
	//		TailBlock produces output
	//
	// Mesh controls block lifetime. Blocks take part in mesh lifetime.
	// To know why it's important, one needs to understand high level principles of TPL dataflow.
	// One important fact -- blocks are configured to DataflowLinkOptions.PropagateCompletion = true.
	//	This means that mesh completion is propagated through blocks flown through the graph.
	//	This means that blocks don't actually know when processing is complete
	


	public interface IDataFlowMesh<TIn, TOut> : IDisposable
	{
		/// <summary>
		/// The mesh owns its blocks' lifetime, and completion flows from head to tail through the
		/// links.
		/// </summary>
		ITargetBlock<TIn>							HeadBlock			{ get; }
		ITargetBlock<TOut>							TailBlock			{ get; }
		IEnumerable<IDataflowBlock>					OrderedBlocks		{ get; }

		// IsFaulted/IsCancelled are available only once output of TailBlock is processed and mesh is shut down
		bool										IsFaulted			{ get; }
		/// <summary>
		/// Reliable only after the tail output has been drained and the mesh has shut down.
		/// </summary>
		bool										IsCancelled			{ get; }

		/// <summary>
		/// Must run before data is put into the mesh.
		/// </summary>
		Task						InitializeAsync(CancellationToken token);

		// PutAsync return once element is accepted by head block
		Task						PutAsync(TIn datum, CancellationToken cancellationToken);

		/// <summary>
		/// After this, no more data may be put; completion then spreads from head to tail.
		/// </summary>
		Task						DoneAsync(CancellationToken token); // signals all data is put into mesh, and indicates to mesh that all data needs processed before tail block becomes available
	}
}
