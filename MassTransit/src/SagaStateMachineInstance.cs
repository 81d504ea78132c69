/*
 * A saga instance of a state machine; it adds nothing to ISaga.
 */
namespace MassTransit;


public interface SagaStateMachineInstance :
    ISaga
{
}
