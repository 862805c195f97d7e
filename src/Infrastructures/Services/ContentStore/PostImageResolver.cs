namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
}
