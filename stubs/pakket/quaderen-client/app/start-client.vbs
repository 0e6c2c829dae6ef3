' Start de Quaderen-client.
