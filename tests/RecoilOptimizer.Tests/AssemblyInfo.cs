// Las pruebas miden latencias y tiempos de espera: se ejecutan en serie para no competir por hilos.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
