namespace zenvaLix.Services.ISO
{
    class Parser
    {
    }
}
