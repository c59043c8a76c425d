# Azure load balancer: a Standard load balancer on a static public IP, with a backend pool, a TCP
# probe and a rule on {port}. AzureProvider fills the placeholders in braces.

terraform {
  required_providers {
    azurerm = { source = "hashicorp/azurerm" }
  }
}

provider "azurerm" {
  features {}
}

resource "azurerm_resource_group" "main" {
  name     = "{resource_name}-rg"
  location = "{region}"
}

resource "azurerm_public_ip" "main" {
  name                = "{resource_name}-ip"
  location            = azurerm_resource_group.main.location
  resource_group_name = azurerm_resource_group.main.name
  allocation_method   = "Static"
  sku                 = "Standard"
}

resource "azurerm_lb" "main" {
  name                = "{resource_name}"
  location            = azurerm_resource_group.main.location
  resource_group_name = azurerm_resource_group.main.name
  sku                 = "Standard"

  frontend_ip_configuration {
    name                 = "frontend"
    public_ip_address_id = azurerm_public_ip.main.id
  }
}

resource "azurerm_lb_backend_address_pool" "main" {
  name            = "{resource_name}-pool"
  loadbalancer_id = azurerm_lb.main.id
}

resource "azurerm_lb_probe" "main" {
  name            = "{resource_name}-probe"
  loadbalancer_id = azurerm_lb.main.id
  port            = {port}
}

resource "azurerm_lb_rule" "main" {
  name                           = "{resource_name}-rule"
  loadbalancer_id                = azurerm_lb.main.id
  protocol                       = "Tcp"
  frontend_port                  = {port}
  backend_port                   = {port}
  frontend_ip_configuration_name = "frontend"
  backend_address_pool_ids       = [azurerm_lb_backend_address_pool.main.id]
  probe_id                       = azurerm_lb_probe.main.id
}

output "resource_id" {
  value = azurerm_lb.main.id
}

output "public_ip" {
  value = azurerm_public_ip.main.ip_address
}
