namespace zenvaLix.Services.ISO
{
    class Builder
    {
    }
}
